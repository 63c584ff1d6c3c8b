/*
 * Builds the fixed file and folder paths the tool uses, each made by joining the current working
 * directory, a backslash and a name. It also offers helpers to reset a folder, read a text file as
 * UTF-8, and write an object out as JSON.
 */
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using Microsoft.Win32;
using Mono.Cecil;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Text;
using System.Windows;

namespace DinkumTool.Utils
{
    public class Tools
    {
        public static string GetClassDataPath()
        {
            return Environment.CurrentDirectory + @"\classdata.tpk";
        }

        public static string GetExportAssetsDataPath()
        {
            return Environment.CurrentDirectory + @"\Assets";
        }

        public static string GetExportAssemblyCSharpPath()
        {
            return Environment.CurrentDirectory + @"\Assembly-CSharp.dll";
        }

        public static string GetI2LanguagesPath()
        {
            return Environment.CurrentDirectory + @"\I2Languages.json";
        }

        public static string GetLevelTextPath()
        {
            return Environment.CurrentDirectory + @"\LevelText.json";
        }

        public static string GetAssetsTextPath()
        {
            return Environment.CurrentDirectory + @"\AssetsText.json";
        }

        public static string GetAssemblyCSharpStringPath()
        {
            return Environment.CurrentDirectory + @"\Assembly-CSharp-String.json";
        }

        /// <summary>
        /// Leaves an empty folder at path. An existing folder is deleted first with all of its
        /// contents, and a missing one is simply created.
        /// </summary>
        public static void CheckAndCreate(string path)
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
        }

        public static string GetDinkumTmpPath()
        {
            return Environment.CurrentDirectory + @"\DinkumTmp_Data\sharedassets0.assets";
        }

        public static string GetDinkumTmpManagedPath()
        {
            return Environment.CurrentDirectory + @"\DinkumTmp_Data\Managed";
        }

        public static string ReadFile(string filePath)
        {
            // The share flags let the file be read while another process still has it open for
            // writing or deletion.
            using (var file = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                using (var reader = new StreamReader(file, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Writes obj as indented JSON to fileName plus ".json" in the current directory and
        /// replaces any file already there. obj must serialize to a JSON object, because
        /// JObject.FromObject rejects arrays and plain values.
        /// </summary>
        public static void SaveToJson(object obj, string fileName)
        {
            var jobj = JObject.FromObject(obj);
            byte[] data = System.Text.Encoding.UTF8.GetBytes(jobj.ToString());
            using (var fileStream = new FileStream(Environment.CurrentDirectory + "\\" + fileName + ".json", FileMode.Create))
            {
                fileStream.Write(data, 0, data.Length);
            }
        }
    }
}
