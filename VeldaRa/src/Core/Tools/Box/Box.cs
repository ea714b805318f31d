/*
 * Holds two Vector3 values and one Matrix4x4 behind plain get/set properties; a new instance
 * starts with every field at zero, the matrix being Matrix4x4.zero rather than identity.
 */
using UnityEngine;


namespace VeldaRa.Core.Tools.Box
{
    public class Box
    {
        Vector3 origin;
        Vector3 top;
        Matrix4x4 pos_world;

        public Vector3 Origin { get => origin; set => origin = value; }
        public Vector3 Top { get => top; set => top = value; }
        public Matrix4x4 PosWorld { get => pos_world; set => pos_world = value; }

        public Box()
        {
            this.origin = Vector3.zero;
            this.top = Vector3.zero;
            pos_world = Matrix4x4.zero;
        }
    }   
}
