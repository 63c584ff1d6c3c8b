/*
 * Loads the GAME_ASSETS file, picks the first MonoBehaviour (class 114) named FONT, read with its
 * script fields through the Managed assemblies, and the first Texture2D (class 28) named ATLAS,
 * then unloads the file. TextMeshProTools edits both field trees in place and looks up the Lemon
 * material. The program prints the font's character count, the atlas size and the material name.
 * The exit code is 0, or 1 when any of the three is not found.
 */
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using DinkumTool.Utils;
using System;
using System.IO;
using System.Linq;

namespace DinkumTool.FontSwap
{
    /// <summary>FontSwap.exe GAME_ASSETS FONT ATLAS, started in the tool's folder.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Needs at least three arguments; fewer throw IndexOutOfRangeException here.
            string gameAssets = args[0], fontName = args[1], atlasName = args[2];
            var manager = new AssetsManager();
            var inst = manager.LoadAssetsFile(gameAssets, true);
            manager.LoadClassPackage(Tools.GetClassDataPath());
            manager.LoadClassDatabaseFromPackage(inst.file.typeTree.unityVersion, false);
            // For Game_Data/resources.assets this gives the full path of Game_Data/Managed, where
            // the font's script fields are resolved.
            var managed = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(gameAssets)), "Managed");
            // FirstOrDefault keeps the first of several assets with the same name and gives null
            // when none matches.
            var font = AssetHelper.GetAssetsOfType(inst.table, 114)
                .Select(info => MonoDeserializer.GetMonoBaseField(manager, inst, info, managed, true))
                .FirstOrDefault(field => TextMeshProTools.GetName(field.Get("m_Name")) == fontName);
            var atlas = AssetHelper.GetAssetsOfType(inst.table, 28)
                .Select(info => manager.GetTypeInstance(inst.file, info, false).GetBaseField(0))
                .FirstOrDefault(field => TextMeshProTools.GetName(field.Get("m_Name")) == atlasName);
            // Everything after this works only on the two field trees already read.
            manager.UnloadAllAssetsFiles();
            if (font == null || atlas == null)
            {
                Console.WriteLine($"No font asset {fontName} or atlas {atlasName} in {gameAssets}");
                return 1;
            }

            TextMeshProTools.SetTmpMonoBehaviour(font);
            TextMeshProTools.SetImageByte(atlas);
            var material = TextMeshProTools.GetMaterial();
            if (material == null)
            {
                Console.WriteLine("No Lemon Material in " + Tools.GetDinkumTmpPath());
                return 1;
            }
            Console.WriteLine($"{fontName}: {font.Get("m_CharacterTable").GetChildrenList().Length} characters");
            Console.WriteLine($"{atlasName}: {atlas.Get("m_Width").GetValue().AsInt()}x{atlas.Get("m_Height").GetValue().AsInt()}, {atlas.Get("m_CompleteImageSize").GetValue().AsInt()} bytes");
            Console.WriteLine(TextMeshProTools.GetName(material.Get("m_Name")));
            return 0;
        }
    }
}
