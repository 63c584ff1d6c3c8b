/*
 * Checks TextMeshProTools against a fresh copy of the sample folder. The finders must locate the
 * Lemon font and material. SetImageByte and SetTmpMonoBehaviour must edit game fields in place, or
 * leave them unchanged when no Lemon assets exist. A missing field must be named "unknow". Game
 * reads objects from Game_Data/resources.assets the way FontSwap does. Each call uses a new
 * AssetsManager, so each call returns a separate tree that can be edited and compared with an
 * untouched one.
 */
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using System.IO;
using System.Linq;
using Xunit;

namespace DinkumTool.Utils.Tests
{
    public class TextMeshProToolsTests : SampleFolder
    {
        private string GamePath => Path.Combine(dir, "Game_Data", "resources.assets");

        /// <summary>The first object of a class in the game's file, read as the example reads it.</summary>
        private AssetTypeValueField Game(int classId)
        {
            var manager = new AssetsManager();
            var inst = manager.LoadAssetsFile(GamePath, true);
            manager.LoadClassPackage(Tools.GetClassDataPath());
            manager.LoadClassDatabaseFromPackage(inst.file.typeTree.unityVersion, false);
            var info = AssetHelper.GetAssetsOfType(inst.table, classId)[0];
            return classId == 114
                ? MonoDeserializer.GetMonoBaseField(manager, inst, info, Path.Combine(dir, "Game_Data", "Managed"), true)
                : manager.GetTypeInstance(inst.file, info, false).GetBaseField(0);
        }

        /// <summary>
        /// Flattens a field to text: a leaf gives its value as a string, a container gives its
        /// children's texts joined by spaces. For example, m_StreamData with offset 0, size 0 and
        /// an empty path gives "0 0 ".
        /// </summary>
        private static string Text(AssetTypeValueField field)
        {
            return field.GetValue()?.AsString() ?? string.Join(" ", field.GetChildrenList().Select(Text));
        }

        [Fact]
        public void GetMonoBehaviourFindsLemonWithItsScriptFields()
        {
            var lemon = TextMeshProTools.GetMonoBehaviour();
            Assert.Equal("Lemon", TextMeshProTools.GetName(lemon.Get("m_Name")));
            Assert.Equal(701, lemon.Get("hashCode").GetValue().AsInt64());
        }

        [Fact]
        public void GetMaterialFindsLemonMaterial()
        {
            Assert.Equal("Lemon Material", TextMeshProTools.GetName(TextMeshProTools.GetMaterial().Get("m_Name")));
        }

        [Fact]
        public void SetImageByteCopiesTheStreamedAtlasInline()
        {
            var atlas = Game(28);
            TextMeshProTools.SetImageByte(atlas);

            // After the copy the atlas is 4x2 with 8 bytes inline, and its stream offset and size
            // are both 0, so nothing is read from a resource file any more.
            Assert.Equal("4x2 8 0 0 ", Text(atlas.Get("m_Width")) + "x" + Text(atlas.Get("m_Height")) + " " + Text(atlas.Get("m_CompleteImageSize"))
                + " " + Text(atlas.Get("m_StreamData")));
            var resS = File.ReadAllBytes(Path.Combine(dir, "DinkumTmp_Data", "sharedassets0.assets.resS"));
            // Size is now 0, so GetTextureData reads only the inline bytes and never touches the
            // null instance.
            var pixels = TextureFile.ReadTextureFile(atlas).GetTextureData(null);
            // Re-encoding to Alpha8 gives one byte per pixel, 8 for 4x2, which must equal the
            // resource file's bytes after its first 8.
            Assert.Equal(resS.Skip(8).ToArray(), TextureFile.Encode(pixels, TextureFormat.Alpha8, 4, 2));
        }

        [Fact]
        public void SetTmpMonoBehaviourKeepsTheGameFontsIdentityAndTakesLemonsGlyphs()
        {
            // Two reads of the same font: game stays untouched as the reference, and font is the
            // one edited.
            var game = Game(114);
            var font = Game(114);
            var lemon = TextMeshProTools.GetMonoBehaviour();
            TextMeshProTools.SetTmpMonoBehaviour(font);

            // Identity, material, source file, face info and atlas references must survive the
            // edit.
            foreach (var name in new[] { "m_GameObject", "m_Script", "m_Name", "hashCode", "material", "materialHashCode",
                "m_SourceFontFileGUID", "m_SourceFontFile", "m_FaceInfo", "m_AtlasTextures" })
                Assert.Equal(Text(game.Get(name)), Text(font.Get(name)));
            foreach (var name in new[] { "sourceFontFileGUID", "referencedFontAssetGUID", "referencedTextAssetGUID" })
                Assert.Equal(Text(game.Get("m_CreationSettings").Get(name)), Text(font.Get("m_CreationSettings").Get(name)));
            // Only the glyph table and the enabled flag are taken from Lemon.
            foreach (var name in new[] { "m_CharacterTable", "m_Enabled" })
                Assert.Equal(Text(lemon.Get(name)), Text(font.Get(name)));
        }

        [Fact]
        public void WithoutLemonTheFindersGiveNullAndTheGameFieldsStay()
        {
            // Overwrites the file at GetDinkumTmpPath with the game's own assets, so the finders
            // search a file without the Lemon assets.
            File.Copy(GamePath, Tools.GetDinkumTmpPath(), true);
            Assert.Null(TextMeshProTools.GetMonoBehaviour());
            Assert.Null(TextMeshProTools.GetMaterial());

            var atlas = Game(28);
            var font = Game(114);
            TextMeshProTools.SetImageByte(atlas);
            TextMeshProTools.SetTmpMonoBehaviour(font);
            // With no Lemon to copy from, both setters must leave every field as a fresh read
            // gives it.
            Assert.Equal(Text(Game(28)), Text(atlas));
            Assert.Equal(Text(Game(114)), Text(font));
        }

        [Fact]
        public void GetNameOfAMissingFieldIsUnknow()
        {
            Assert.Equal("unknow", TextMeshProTools.GetName(Game(21).Get("m_Missing")));
        }
    }
}
