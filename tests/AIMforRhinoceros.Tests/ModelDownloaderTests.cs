using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Welrolio.Runtime.Windows;
using Xunit;

namespace AIMforRhinoceros.Tests
{
    public class ModelDownloaderTests
    {
        [Fact]
        public async Task Base64GltfIsSavedOverAnOldFileAndConvertsToGlb()
        {
            // importFile 的 base64 分支：临时路径、写入、SharpGLTF 转 GLB
            var gltf = Encoding.UTF8.GetBytes("{\"asset\":{\"version\":\"2.0\"}}");
            var path = SafePathPolicy.CreateTemporaryModelPath(Path.GetTempPath(), "gltf");
            var glbPath = SafePathPolicy.CreateTemporaryModelPath(Path.GetTempPath(), "glb");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            {
                File.WriteAllText(path, "an older and longer model file");
                Assert.True(await ModelDownloader.SaveBase64Async(
                    "data:model/gltf+json;base64," + Convert.ToBase64String(gltf), path));
                Assert.Equal(gltf, File.ReadAllBytes(path));

                SharpGLTF.Schema2.ModelRoot.Load(path).SaveGLB(glbPath);
                Assert.Equal("glTF", Encoding.ASCII.GetString(File.ReadAllBytes(glbPath), 0, 4));
            }
            finally
            {
                File.Delete(path);
                File.Delete(glbPath);
            }
        }

        [Fact]
        public async Task ObjIsSavedWithItsMaterialAndTexture()
        {
            var modelName = "aim-obj-" + Guid.NewGuid().ToString("N");
            var modelDirectory = Path.Combine(Path.GetTempPath(), modelName);
            var objPath = Path.Combine(modelDirectory, "model.obj");
            var png = PayloadTests.Png(2, 2);
            try
            {
                Assert.True(await ModelDownloader.SaveObjAsync("v 0 0 0\n", "newmtl m\nmap_Kd model.png\n",
                    "data:image/png;base64," + Convert.ToBase64String(png), modelName, objPath));
                Assert.Equal("v 0 0 0\n", File.ReadAllText(objPath));
                Assert.Equal("newmtl m\nmap_Kd model.png\n", File.ReadAllText(Path.Combine(modelDirectory, "model.mtl")));
                Assert.Equal(png, File.ReadAllBytes(Path.Combine(modelDirectory, "model.png")));
            }
            finally
            {
                if (Directory.Exists(modelDirectory)) Directory.Delete(modelDirectory, true);
            }
        }
    }
}
