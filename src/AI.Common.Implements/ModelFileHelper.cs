/*
 * Packs one or more model files into a single encrypted file and converts between a list of byte
 * arrays and a flat binary blob. CreateEncryptedModelFile encrypts one source file's raw bytes
 * directly, but several files first go through SerializeModelDatas. It returns the hash of the
 * encrypted bytes. DeserializeModelDatas reads the SerializeModelDatas layout back, so only the
 * multi-file output is in that framed format once decrypted.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace AI.Common.Implements
{
    public class ModelFileHelper
    {
        public static string CreateEncryptedModelFile(string[] origModelPaths, string dstModelPath)
        {
            // A single path is encrypted as the file's plain bytes with no count or length header.
            // An empty array takes the else branch and yields a blob holding only a count of 0.
            if (origModelPaths.Length == 1)
            {
                var encryptData = CryptoHelper.AESEncrypt(File.ReadAllBytes(origModelPaths[0]));
                File.WriteAllBytes(dstModelPath, encryptData);
                return CryptoHelper.ComputeHashCode(encryptData);

            }
            else
            {
                // Every file is read fully into memory before serializing, so the total size of
                // all models must fit in memory at once.
                List<byte[]> modelDatas = new List<byte[]>();
                foreach (var origModelPath in origModelPaths)
                {
                    var modelData = File.ReadAllBytes(origModelPath);
                    modelDatas.Add(modelData);
                }

                var encryptData = CryptoHelper.AESEncrypt(SerializeModelDatas(modelDatas));
                File.WriteAllBytes(dstModelPath, encryptData);
                return CryptoHelper.ComputeHashCode(encryptData);
            }
        }

        /// <summary>
        /// 序列化模型文件数据
        /// </summary>
        /// <param name="modelDatas"></param>
        /// <returns></returns>
        public static byte[] SerializeModelDatas(List<byte[]> modelDatas)
        {
            // Layout is a little-endian Int32 count, or -1 for a null list, then for each entry an
            // Int32 length, or -1 for a null entry, followed by that many bytes. For example,
            // entries of 3 and 0 bytes give 4+4+3+4 = 15 bytes.
            MemoryStream ms = null;

            try
            {
                ms = new MemoryStream();
                var writer = new BinaryWriter(ms);
                if (modelDatas == null)
                {
                    writer.Write(-1);
                }
                else
                {
                    writer.Write(modelDatas.Count);
                    foreach (var modelData in modelDatas)
                    {
                        if (modelData == null)
                        {
                            writer.Write(-1);
                            continue;
                        }
                        writer.Write(modelData.Length);
                        writer.Write(modelData);
                    }
                }
                writer.Flush();
                // The stream is rewound so the whole written content, from offset 0 to Length, is
                // copied out.
                ms.Position = 0;
                var serializedDatas = new byte[ms.Length];
                ms.Read(serializedDatas, 0, serializedDatas.Length);
                ms.Flush();
                ms.Close();
                ms.Dispose();
                return serializedDatas;
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception whose message embeds the inner
                // exception's text.
                throw new Exception("Failed at serializing model datas :" + ex);
            }
        }

        /// <summary>
        /// 反序列化模型文件数据
        /// </summary>
        /// <param name="serializedDatas"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static List<byte[]> DeserializeModelDatas(byte[] serializedDatas)
        {
            MemoryStream ms = null;
            try
            {
                ms = new MemoryStream(serializedDatas);
                var reader = new BinaryReader(ms);
                List<byte[]> mods = null;
                var count = reader.ReadInt32();
                // A negative count, written for a null list, makes the method return null rather
                // than an empty list.
                if (count >= 0)
                {
                    mods = new List<byte[]>();
                    for (var i = 0; i < count; i++)
                    {
                        var length = reader.ReadInt32();
                        if (length < 0)
                        {
                            mods.Add(null);
                            continue;
                        }
                        var modelData = reader.ReadBytes(length);
                        // ReadBytes returns fewer bytes at end of stream instead of throwing, so a
                        // short read is turned into an error here.
                        if (modelData.Length != length)
                        {
                            throw new EndOfStreamException();
                        }
                        mods.Add(modelData);
                    }
                }
                ms.Flush();
                ms.Close();
                ms.Dispose();
                return mods;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed at deserializing model datas :" + ex);
            }
        }
    }
}
