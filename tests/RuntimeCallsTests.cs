/*
 * Runtime job 27: the public runtime calls (importer handles and options, exporter, database import,
 * the WAN connector, the native licence check, the licence backend against the refusing stand-in,
 * the hardware point budget, TransformUtils and the camera reference factory).
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Dalnedex.License;
using Dalnedex.Runtime.Backend;
using Dalnedex.Runtime.Core;
using UnityEngine;
using Xunit;

namespace Dalnedex.Tests
{
    /// <summary>
    /// The tests that create native octree or server managers delete each one before returning,
    /// while the project folder, working directory and empty scene come from the HostedTest
    /// constructor.
    /// </summary>
    public class RuntimeCallsTests : HostedTest
    {
        /// <summary>
        /// Reads one bounding-box corner of an octree manager through native out-parameters: pc_top
        /// gives the maximum corner when p_top is true, and pc_origin gives the minimum corner
        /// otherwise.
        /// </summary>
        private static Vector3 Corner(IntPtr p_octree, bool p_top)
        {
            // The components start at zero so the ref arguments are assigned before the native
            // call overwrites them.
            float l_x = 0, l_y = 0, l_z = 0;
            if (p_top) Octree.pc_top(p_octree, ref l_x, ref l_y, ref l_z);
            else Octree.pc_origin(p_octree, ref l_x, ref l_y, ref l_z);
            return new Vector3(l_x, l_y, l_z);
        }

        [Fact]
        public void ImporterHandlesOptionsAndLegacyCallsFillManagers()
        {
            // This is 4 x 3 x 2 = 24 points at spacing 1, with x in 0..3, y in 0..2 and z in 0..1.
            string l_pts = WritePts("calls.pts", Grid(4, 3, 2, 1.0f));

            IntPtr l_octree = Octree.create_manager();
            IntPtr l_importer = Importer.CreateOctree();
            // With Y and Z swapped on import, the top corner is (3, 1, 2): x keeps its maximum of
            // 3, the new y is the old z maximum of 1, and the new z is the old y maximum of 2.
            Importer.InvertYZ(l_importer, true);
            Importer.ImportFilePath(l_importer, l_octree, l_pts);
            // The importer handle is freed right after the import, while the octree it filled
            // stays in use until the cleanup loop.
            Importer.Delete(l_importer);
            Assert.Equal(24ul, Octree.get_size(l_octree));
            Assert.Equal(new Vector3(3, 1, 2), Corner(l_octree, true));

            IntPtr l_moved = Octree.create_manager();
#pragma warning disable 618
            // This legacy call is marked obsolete, hence warning 618 is suppressed around it. With
            // no axis swap, the origin corner moves from (0, 0, 0) to (10, 20, 30), so the first
            // three numbers shift the cloud.
            Importer.import_and_transform(l_moved, l_pts, false, 10, 20, 30, 0, 0, 0, 1);
#pragma warning restore 618
            Assert.Equal(new Vector3(10, 20, 30), Corner(l_moved, false));

            // Exported and read back through the legacy per-format import.
            string l_las = Path.Combine(Project, "Data", "calls.las");
            // The swapped octree is written shifted by 1 along x, so the reread top corner is (3 +
            // 1, 1, 2) = (4, 1, 2) with all 24 points.
            Exporter.export_and_transform(l_octree, l_las, false, 1, 0, 0, 0, 0, 0, 1);
            IntPtr l_reread = Octree.create_manager();
#pragma warning disable 618
            // No axis swap is applied on reading, so the coordinates come back exactly as
            // exported.
            Importer.Import(l_reread, l_las, false);
#pragma warning restore 618
            Assert.Equal(24ul, Octree.get_size(l_reread));
            Assert.Equal(new Vector3(4, 1, 2), Corner(l_reread, true));

            // A plain importer writes a database that DBImporter and the WAN connector read.
            IntPtr l_dbImporter = Importer.CreateOctreeDB();
            // The relative database path resolves against the project folder, which the HostedTest
            // constructor makes the working directory.
            Importer.CreateDBFilePath(l_dbImporter, l_pts, "Data/calls.db");
            Importer.Delete(l_dbImporter);
            IntPtr l_server = OctreeServer.create_manager();
            DBImporter.Import(l_server, "Data/calls.db");
            Assert.Equal(24ul, OctreeServer.get_size(l_server));
            IntPtr l_remote = OctreeServer.create_manager();
            // The name "calls" and the Data folder lead the connector to the database written
            // above, so the remote manager also reports 24 points.
            WanDBConnector.Connect(l_remote, "calls", Path.Combine(Project, "Data"), "realm");
            Assert.Equal(24ul, OctreeServer.get_size(l_remote));

            foreach (IntPtr l_manager in new[] { l_octree, l_moved, l_reread })
                Octree.delete_manager(l_manager);
            OctreeServer.delete_manager(l_server);
            OctreeServer.delete_manager(l_remote);
        }

        [Fact]
        public void ExtensionListsMatchExactSuffixesOnly()
        {
            // Only exact suffixes match: ".LAS" passes but ".Las" fails, and the same holds for
            // ".DB" against ".Db", so the check is case-sensitive.
            Assert.True(Importer.IsValidExtension("a.LAS"));
            Assert.False(Importer.IsValidExtension("a.Las"));
            Assert.True(Exporter.IsValidExtension("a.pts"));
            Assert.False(Exporter.IsValidExtension("a.ply"));
            Assert.True(DBImporter.IsValidExtension("a.DB"));
            Assert.False(DBImporter.IsValidExtension("a.Db"));

            // Unsupported extensions and zero handles reach no native code.
            IntPtr l_octree = Octree.create_manager();
            string l_las = Path.Combine(Project, "Data", "never.laz");
            // ".laz" is not in the exporter's list, so Export returns without writing the file.
            Exporter.Export(l_octree, l_las, false);
            Assert.False(File.Exists(l_las));
            // A zero importer handle leaves the octree empty instead of throwing.
            Importer.ImportFilePath(IntPtr.Zero, l_octree, "missing.pts");
            Assert.Equal(0ul, Octree.get_size(l_octree));
            Octree.delete_manager(l_octree);
        }

        [Fact]
        public void NativeLicenceAndBackendOperationsAllRefuse()
        {
            // The native check refuses but still supplies a non-empty ANSI error message through
            // the returned pointer.
            Assert.False(Licence.check_licence());
            Assert.False(string.IsNullOrEmpty(Marshal.PtrToStringAnsi(Licence.get_error_msg())));

            // Every backend call below fails and fills its reason, and this first reason contains
            // "refuse".
            Assert.False(LicenseManager.CheckInteractLicense(out string l_reason));
            Assert.Contains("refuse", l_reason);
            Assert.Equal(LicenseManager.XrSuiteLicenseStatus.NOT_ACTIVATED, LicenseManager.IsInteractLicenseInstalled());
            Assert.False(LicenseManager.ContainsToken("XRPointcloud"));

            Assert.False(LicenseManager.ActivateInteractProductKey("AAAA-BBBB-CCCC-DDDD", true, out l_reason));
            Assert.NotEmpty(l_reason);
            Assert.False(LicenseManager.InteractActivateFromFile("Data/licence.xml", out l_reason));
            Assert.False(LicenseManager.InteractActivationRequestToFile("Data/request.xml", out l_reason));
            // A refused activation request leaves no request file behind.
            Assert.False(File.Exists("Data/request.xml"));
            Assert.False(LicenseManager.InteractDeactivationRequestToFile("Data/deactivate.xml", out l_reason));
            Assert.False(LicenseManager.UninstallInteractLicense(out l_reason));
            Assert.False(LicenseManager.VerifyInteractGenuineOnline(out l_reason));
            // A failed online verification reports this fixed text.
            Assert.Equal("Unable to contact INTERACT license server", l_reason);

            // FlexLM is refused before anything is initialised; a floating server initialises but
            // grants nothing.
            Assert.False(LicenseManager.ConfigureInteractLicenseServer("127.0.0.1", 5053, out l_reason, true));
            // With the FlexLM flag set, configuration fails with this fixed reason.
            Assert.Equal("Unable to define license server", l_reason);
            // Without the flag, the floating server is accepted and the mode switches to
            // LIME_LM_SERVER.
            Assert.True(LicenseManager.ConfigureInteractLicenseServer("127.0.0.1", 5053, out l_reason));
            Assert.Equal(LicenseManager.XrSuiteLicenseMode.LIME_LM_SERVER, LicenseManager.LicenseMode);
            // The stored address, port and FlexLM flag read back exactly as configured.
            Assert.True(LicenseManager.GetServerConfig(out string l_ip, out int l_port, out bool l_flexLm));
            Assert.Equal(("127.0.0.1", 5053, false), (l_ip, l_port, l_flexLm));
            // A configured server still grants no licence.
            Assert.False(LicenseManager.CheckInteractLicense(out l_reason));
            Assert.Equal("No active license", LicenseManager.GetInteractLicenseValidityText());
            // Uninstalling succeeds and clears the stored floating-server address preference.
            Assert.True(LicenseManager.UninstallInteractLicense(out l_reason));
            Assert.Equal("", PlayerPrefs.GetString("interactFloatingIp"));

            // A refused trial request reports zero days.
            Assert.False(LSLicenseXRSuite.AskTrialLicense(out uint l_days));
            Assert.Equal(0u, l_days);
            // An ERROR result comes with a definition that holds no tokens.
            Assert.Equal(LSLicenseXRSuite.LicenseReturn.ERROR, LSLicenseXRSuite.CheckLicense(out var l_definition, out l_reason));
            Assert.Equal(0, l_definition.numberOfTokens);
        }

        [Fact]
        public void BudgetTransformsAndCameraReferenceFollowUnity()
        {
            // The budget is graphics memory in megabytes times 1,000,000 divided by 32, computed
            // in ulong before the cast to uint. For example, 4096 MB gives 4096 * 1000000 / 32 =
            // 128,000,000.
            Assert.Equal((uint)((ulong)SystemInfo.graphicsMemorySize * 1000000ul / 32), HardwareDependentPointBudget.Budget);

            var l_go = new GameObject("pose");
            l_go.transform.localPosition = new Vector3(1, 2, 3);
            // This quaternion is a 90-degree turn about y.
            l_go.transform.localRotation = new Quaternion(0, 0.7071068f, 0, 0.7071068f);
            l_go.transform.localScale = new Vector3(2, 3, 4);
            // Inverting worldToLocalMatrix gives the local-to-world matrix, which for an
            // unparented object carries the position, rotation and scale set above.
            Matrix4x4 l_matrix = l_go.transform.worldToLocalMatrix.inverse;
            Assert.Equal(new Vector3(1, 2, 3), l_matrix.translation());
            // Scale is compared within 1e-4 because the matrix inverse introduces rounding.
            Assert.True((l_matrix.scale() - new Vector3(2, 3, 4)).magnitude < 1e-4f);
            Quaternion l_rotation = l_matrix.rotation();
            // Only y and w are checked, and x and z are left unchecked.
            Assert.True(Math.Abs(l_rotation.y - 0.7071068f) < 1e-4f && Math.Abs(l_rotation.w - 0.7071068f) < 1e-4f);

            // The factory passes over the abstract class below and returns the rendering
            // reference, whose Current is null outside a render.
            ICameraReference l_reference = CameraReferenceFactory.Get();
            Assert.IsType<RenderingCameraReference>(l_reference);
            Assert.Null(l_reference.Current);
            var l_camera = new GameObject("camera").AddComponent<Camera>();
            var l_probe = new GameObject("probe").AddComponent<CameraProbe>();
            // Render triggers the probe's OnRenderObject while this camera is rendering, so the
            // probe stores it.
            l_camera.Render();
            Assert.Same(l_camera, l_probe.m_seen);
        }
    }

    /// <summary>
    /// Found before the runtime's own camera reference, and not creatable: the factory passes over it.
    /// </summary>
    public abstract class AbstractCameraReference : ICameraReference
    {
        public abstract Camera Current { get; }
    }

    /// <summary>
    /// ExecuteInEditMode lets the render callback run without play mode.
    /// </summary>
    [ExecuteInEditMode]
    public class CameraProbe : MonoBehaviour
    {
        /// <summary>
        /// Holds the last camera reported during rendering, and stays null until a render occurs.
        /// </summary>
        public Camera m_seen;

        private void OnRenderObject()
        {
            m_seen = CameraReferenceFactory.Get().Current;
        }
    }
}
