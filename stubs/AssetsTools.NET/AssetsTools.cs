// Stand-in for AssetsTools.NET, not the library itself: only the members that src/ and the example
// call. It reads an assets file written as JSON, {"unityVersion": "2020.3.17f1", "objects":
// [{"pathId": 10, "classId": 114, "fields": {...}}]}, and a class package (classdata.tpk) written
// as text, one Unity version a line. Textures: Alpha8 and RGBA32 only. See README.md.
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AssetsTools.NET
{
    public class AssetTypeValueField
    {
        private string name;
        private AssetTypeValue value;
        private AssetTypeValueField[] children = new AssetTypeValueField[0];
        private bool dummy;

        internal static AssetTypeValueField FromJson(string name, JToken token)
        {
            var field = new AssetTypeValueField { name = name };
            if (token is JObject obj)
                field.children = obj.Properties().Select(p => FromJson(p.Name, p.Value)).ToArray();
            else if (token is JArray array)
                field.children = array.Select(item => FromJson("data", item)).ToArray();
            else
                field.value = new AssetTypeValue(((JValue)token).Value);
            return field;
        }

        internal AssetTypeValueField Only(params string[] names)
        {
            return new AssetTypeValueField { name = name, children = children.Where(c => names.Contains(c.name)).ToArray() };
        }

        public AssetTypeValueField Get(string name)
        {
            return children.FirstOrDefault(c => c.name == name) ?? new AssetTypeValueField { name = name, dummy = true };
        }

        public bool IsDummy() => dummy;
        public AssetTypeValue GetValue() => value;
        public AssetTypeValueField[] GetChildrenList() => children;
        public void SetChildrenList(AssetTypeValueField[] children) => this.children = children;
    }

    public class AssetTypeValue
    {
        internal object value;

        public AssetTypeValue(object value) => this.value = value;
        public void Set(object value) => this.value = value;
        public int AsInt() => Convert.ToInt32(value, CultureInfo.InvariantCulture);
        public long AsInt64() => Convert.ToInt64(value, CultureInfo.InvariantCulture);
        public string AsString() => Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public class AssetTypeByteArray
    {
        internal readonly byte[] data;

        public AssetTypeByteArray(byte[] data) => this.data = data;
    }

    public class AssetsFile
    {
        public TypeTree typeTree;
    }

    public class TypeTree
    {
        public string unityVersion;
    }

    public class AssetsFileTable
    {
        internal List<AssetFileInfoEx> infos;
    }

    public class AssetFileInfoEx
    {
        internal int classId;
        internal JToken fields;
    }

    public class AssetTypeInstance
    {
        private readonly AssetTypeValueField baseField;

        internal AssetTypeInstance(AssetTypeValueField baseField) => this.baseField = baseField;

        public AssetTypeValueField GetBaseField(int depth)
        {
            return baseField ?? throw new InvalidOperationException("No class database is loaded for this file's Unity version");
        }
    }
}

namespace AssetsTools.NET.Extra
{
    public class AssetsFileInstance
    {
        public string path;
        public AssetsFile file;
        public AssetsFileTable table;
    }

    public class AssetsManager
    {
        private readonly List<AssetsFileInstance> files = new List<AssetsFileInstance>();
        private string[] classPackage;
        private string classDatabase;

        /// <summary>
        /// This stub parses the path as JSON, unlike AssetsTools.NET, which reads Unity's binary
        /// serialized file; loadDeps is ignored here, so no dependency files are loaded.
        /// </summary>
        public AssetsFileInstance LoadAssetsFile(string path, bool loadDeps)
        {
            var loaded = files.FirstOrDefault(f => f.path == path);
            if (loaded != null)
                return loaded;
            var json = JObject.Parse(File.ReadAllText(path));
            var instance = new AssetsFileInstance
            {
                path = path,
                file = new AssetsFile { typeTree = new TypeTree { unityVersion = (string)json["unityVersion"] } },
                table = new AssetsFileTable { infos = json["objects"].Select(o => new AssetFileInfoEx { classId = (int)o["classId"], fields = o["fields"] }).ToList() },
            };
            files.Add(instance);
            return instance;
        }

        /// <summary>
        /// This stub reads plain text lines, one Unity version each, where the library reads a
        /// binary classdata.tpk package.
        /// </summary>
        public void LoadClassPackage(string path)
        {
            classPackage = File.ReadAllLines(path).Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
        }

        /// <summary>
        /// Returns a version string where the library returns a ClassDatabaseFile.
        /// </summary>
        public string LoadClassDatabaseFromPackage(string version, bool specific)
        {
            string MajorMinor(string v) => string.Join(".", v.Split('.').Take(2));
            classDatabase = classPackage.FirstOrDefault(v => v == version)
                ?? (specific ? null : classPackage.FirstOrDefault(v => MajorMinor(v) == MajorMinor(version)));
            return classDatabase;
        }

        public AssetTypeInstance GetTypeInstance(AssetsFile file, AssetFileInfoEx info, bool forceFromCldb)
        {
            var field = BaseField(info);
            // A MonoBehaviour's script fields need the managed assemblies (MonoDeserializer).
            return new AssetTypeInstance(info.classId == 114 ? field?.Only("m_GameObject", "m_Enabled", "m_Script", "m_Name") : field);
        }

        internal AssetTypeValueField BaseField(AssetFileInfoEx info)
        {
            return classDatabase == null ? null : AssetTypeValueField.FromJson("Base", info.fields);
        }

        public void UnloadAllAssetsFiles() => files.Clear();
    }

    public static class AssetHelper
    {
        public static List<AssetFileInfoEx> GetAssetsOfType(AssetsFileTable table, int classId)
        {
            return table.infos.Where(info => info.classId == classId).ToList();
        }
    }

    public static class MonoDeserializer
    {
        /// <summary>
        /// This stub ignores managedPath and cached and returns every field stored in the object's
        /// JSON, where the library builds the script fields from the assemblies in managedPath.
        /// </summary>
        public static AssetTypeValueField GetMonoBaseField(AssetsManager manager, AssetsFileInstance inst, AssetFileInfoEx info, string managedPath, bool cached)
        {
            return new AssetTypeInstance(manager.BaseField(info)).GetBaseField(0);
        }
    }

    public enum TextureFormat
    {
        Alpha8 = 1,
        RGBA32 = 4,
    }

    public class TextureFile
    {
        public int m_Width;
        public int m_Height;
        public int m_TextureFormat;
        private byte[] imageData;
        private long offset;
        private int size;
        private string path;

        public static TextureFile ReadTextureFile(AssetTypeValueField field)
        {
            var image = field.Get("image data").GetValue().value;
            var stream = field.Get("m_StreamData");
            return new TextureFile
            {
                m_Width = field.Get("m_Width").GetValue().AsInt(),
                m_Height = field.Get("m_Height").GetValue().AsInt(),
                m_TextureFormat = field.Get("m_TextureFormat").GetValue().AsInt(),
                imageData = image is AssetTypeByteArray bytes ? bytes.data : Convert.FromBase64String((string)image),
                offset = stream.Get("offset").GetValue().AsInt64(),
                size = stream.Get("size").GetValue().AsInt(),
                path = stream.Get("path").GetValue().AsString(),
            };
        }

        /// <summary>The pixels as BGRA32, read from the resource file beside inst when streamed.</summary>
        public byte[] GetTextureData(AssetsFileInstance inst)
        {
            var data = imageData;
            if (size > 0)
            {
                var folder = inst.path.Substring(0, inst.path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
                using (var file = File.OpenRead(folder + path))
                {
                    file.Seek(offset, SeekOrigin.Begin);
                    data = new BinaryReader(file).ReadBytes(size);
                }
            }
            return Transcode(data, (TextureFormat)m_TextureFormat, m_Width * m_Height, true);
        }

        public static byte[] Encode(byte[] bgra, TextureFormat format, int width, int height)
        {
            return Transcode(bgra, format, width * height, false);
        }

        /// <summary>
        /// Only Alpha8 and RGBA32 are handled here, with NotSupportedException for any other
        /// format, while the library converts many more texture formats.
        /// </summary>
        private static byte[] Transcode(byte[] data, TextureFormat format, int pixels, bool decode)
        {
            if (format != TextureFormat.Alpha8 && format != TextureFormat.RGBA32)
                throw new NotSupportedException("The stand-in reads and writes Alpha8 and RGBA32 only, not " + format);
            var result = new byte[format == TextureFormat.Alpha8 && !decode ? pixels : pixels * 4];
            for (int i = 0; i < pixels; i++)
            {
                if (format == TextureFormat.RGBA32)
                {
                    result[4 * i] = data[4 * i + 2];
                    result[4 * i + 1] = data[4 * i + 1];
                    result[4 * i + 2] = data[4 * i];
                    result[4 * i + 3] = data[4 * i + 3];
                }
                else if (decode)
                {
                    result[4 * i] = result[4 * i + 1] = result[4 * i + 2] = 255;
                    result[4 * i + 3] = data[i];
                }
                else
                {
                    result[i] = data[4 * i + 3];
                }
            }
            return result;
        }
    }
}
