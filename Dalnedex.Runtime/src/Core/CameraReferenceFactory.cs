/*
 * Finds and caches one implementation of ICameraReference. It scans every loaded assembly with
 * reflection and creates the first matching type through its parameterless constructor, and later
 * calls reuse that instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dalnedex.Runtime.Core
{
    public static class CameraReferenceFactory
    {
        private static ICameraReference s_cameraReference = null;
        /// <summary>
        /// Get the camera instance that implement <see cref="ICameraReference"/>
        /// </summary>
        public static ICameraReference Get() 
        {
            // A null result is not cached, so each call repeats the full scan until a matching
            // type has been loaded.
            if (s_cameraReference != null)
                return s_cameraReference;

            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var foundTypes = new List<Type>();

            foreach (var assembly in assemblies)
            {
                // The interface is matched by its full type name, and only types that can be
                // created (not interfaces or abstract classes) count. When several types match,
                // assembly and type order decide which one is used.
                foundTypes.AddRange(assembly.GetTypes().Where(p_type => p_type.FullName != null && !p_type.IsAbstract).Where(p_type
                    => p_type.GetInterface(typeof(ICameraReference).ToString()) != null));
            }

            var firstType = foundTypes.FirstOrDefault();
            if (firstType != null)
            {
                s_cameraReference = (ICameraReference)Activator.CreateInstance(firstType);
            }
            return s_cameraReference;
        }
    }
}
