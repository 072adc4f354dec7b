/*
 * Models are packed with ModelFileHelper and read back through InferenceNetworkHelper, each test
 * in its own temporary directory. Packing returns a hash, and reading must be given that same
 * hash. The packed bytes differ from the source file, but reading returns the original bytes, and
 * packing several files gives a serialized list. Lookup finds a file by the given path or by name
 * in a Networks folder under the program's base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AI.Common.Implements;
using Xunit;

namespace AI.Common.Tests
{
    /// <summary>
    /// A directory with a new GUID in its name, created by the constructor and deleted with all its
    /// contents by Dispose. The tests hold it with `using var`, so it is removed even when an
    /// assertion fails.
    /// </summary>
    public sealed class TempDir : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ai-common-tests-" + Guid.NewGuid().ToString("N"));

        public TempDir()
        {
            Directory.CreateDirectory(Path);
        }

        public void Dispose()
        {
            Directory.Delete(Path, true);
        }
    }

    public class ModelFileTests
    {
        private static readonly string Onnx = System.IO.Path.Combine(TestModels.Dir, "classifier.onnx");

        [Fact]
        public void PackedModelIsReadBackDecrypted()
        {
            using var dir = new TempDir();
            // The returned hash is the key that must be passed back when the packed file is read.
            string hash = ModelFileHelper.CreateEncryptedModelFile(new[] { Onnx }, Path.Combine(dir.Path, "net.model"));

            Assert.NotEqual(File.ReadAllBytes(Onnx), File.ReadAllBytes(Path.Combine(dir.Path, "net.model")));
            Assert.Equal(File.ReadAllBytes(Onnx), InferenceNetworkHelper.ReadNetworkDataFromFile(dir.Path, "net.model", hash));
        }

        [Fact]
        public void SeveralModelsArePackedAsOneSerializedList()
        {
            using var dir = new TempDir();
            string other = Path.Combine(TestModels.Dir, "seg_chw.onnx");
            // With two input files, the decrypted data is a serialized list that
            // DeserializeModelDatas splits back into the files' bytes, in input order.
            string hash = ModelFileHelper.CreateEncryptedModelFile(new[] { Onnx, other }, Path.Combine(dir.Path, "nets.model"));

            var models = ModelFileHelper.DeserializeModelDatas(InferenceNetworkHelper.ReadNetworkDataFromFile(dir.Path, "nets.model", hash));
            Assert.Equal(new[] { File.ReadAllBytes(Onnx), File.ReadAllBytes(other) }, models);
        }

        [Fact]
        public void SerializedModelListKeepsNullEntriesAndANullList()
        {
            // A null entry, an empty array and a null list all round-trip, so the serialized form
            // keeps null and empty apart.
            var datas = new List<byte[]> { new byte[] { 1, 2 }, null, new byte[0], new byte[] { 3 } };
            Assert.Equal(datas, ModelFileHelper.DeserializeModelDatas(ModelFileHelper.SerializeModelDatas(datas)));
            Assert.Null(ModelFileHelper.DeserializeModelDatas(ModelFileHelper.SerializeModelDatas(null)));
        }

        [Fact]
        public void ModelFileIsFoundAsAPlainPathOrUnderNetworksBesideTheProgram()
        {
            using var dir = new TempDir();
            string missingDir = Path.Combine(dir.Path, "missing");
            string path = Path.Combine(dir.Path, "net.model");
            string hash = ModelFileHelper.CreateEncryptedModelFile(new[] { Onnx }, path);
            // The directory does not exist, yet a full path given as the name is still found.
            Assert.Equal(File.ReadAllBytes(Onnx), InferenceNetworkHelper.ReadNetworkDataFromFile(missingDir, path, hash));

            // A bare name that is not in the directory is then looked for in Networks beside the
            // test binaries. The GUID name avoids clashes there, and the finally block removes the
            // copy.
            string networks = Path.Combine(AppContext.BaseDirectory, "Networks");
            string name = Guid.NewGuid().ToString("N") + ".model";
            Directory.CreateDirectory(networks);
            File.Copy(path, Path.Combine(networks, name));
            try
            {
                Assert.Equal(File.ReadAllBytes(Onnx), InferenceNetworkHelper.ReadNetworkDataFromFile(missingDir, name, hash));
            }
            finally
            {
                File.Delete(Path.Combine(networks, name));
            }
        }

        [Fact]
        public void MissingFileAndWrongHashAreRefused()
        {
            using var dir = new TempDir();
            string hash = ModelFileHelper.CreateEncryptedModelFile(new[] { Onnx }, Path.Combine(dir.Path, "net.model"));
            // Two packings of the same ONNX file give hashes that don't open each other's files,
            // so a wrong hash throws ArgumentException while a missing file throws
            // FileNotFoundException.
            string hashOfOtherPacking = ModelFileHelper.CreateEncryptedModelFile(new[] { Onnx }, Path.Combine(dir.Path, "other.model"));

            Assert.Throws<FileNotFoundException>(() => InferenceNetworkHelper.ReadNetworkDataFromFile(dir.Path, "none.model", hash));
            Assert.Throws<ArgumentException>(() => InferenceNetworkHelper.ReadNetworkDataFromFile(dir.Path, "net.model", hashOfOtherPacking));
        }
    }
}
