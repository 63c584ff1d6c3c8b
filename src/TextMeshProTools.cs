/*
 * Reads the tool's temp assets file to find a font-asset MonoBehaviour, an atlas texture and a
 * material by fixed names, and moves their data onto fields the caller supplies. GetMonoBehaviour,
 * SetImageByte and GetMaterial each create a new AssetsManager and load the class database
 * matching the file's Unity version. Each then scans assets of one type id, matches m_Name through
 * GetName, and unloads everything before returning. SetTmpMonoBehaviour builds on
 * GetMonoBehaviour: the found field is a template that takes selected values from the caller's
 * field, and the caller's field then receives the merged children.
 */
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using System;
using System.Collections.Generic;

namespace DinkumTool.Utils
{
    public class TextMeshProTools
    {
        /// <summary>
        /// Names are compared exactly and case-sensitively with each asset's m_Name. The first
        /// matching asset of the right type is used, so a later asset with the same name is never
        /// reached.
        /// </summary>
        private static readonly string MonoBehaviourName = "Lemon";
        private static readonly string Texture2DName = "Lemon Atlas";
        private static readonly string MaterialName = "Lemon Material";

        public static AssetTypeValueField GetMonoBehaviour()
        {
            var manager = new AssetsManager();
            var fileInstance = manager.LoadAssetsFile(Tools.GetDinkumTmpPath(), true);
            manager.LoadClassPackage(Tools.GetClassDataPath());
            // The database is picked by the version string stored in the file itself, so
            // LoadClassPackage must run first.
            manager.LoadClassDatabaseFromPackage(fileInstance.file.typeTree.unityVersion, false);
            List<AssetFileInfoEx> monoBehaviours = AssetHelper.GetAssetsOfType(fileInstance.table, 114);
            foreach (var monoBehaviourInfo in monoBehaviours)
            {
                // Unlike the texture and material lookups, this one reads through MonoDeserializer
                // with the managed assemblies folder so the script's own fields are in the tree.
                // SetTmpMonoBehaviour relies on them, for example hashCode and m_CreationSettings.
                AssetTypeValueField monoBehaviourBaseField = MonoDeserializer.GetMonoBaseField(manager, fileInstance, monoBehaviourInfo, Tools.GetDinkumTmpManagedPath(), true);
                AssetTypeValueField m_Name = monoBehaviourBaseField.Get("m_Name");
                if (GetName(m_Name).Equals(MonoBehaviourName))
                {
                    manager.UnloadAllAssetsFiles();
                    return monoBehaviourBaseField;
                }
            }
            manager.UnloadAllAssetsFiles();
            // Null means no MonoBehaviour carries the name, and callers must check for it.
            return null;
        }

        /// <summary>
        /// Copies the pixels of the texture named by Texture2DName into oldAtvf, re-encoded in that
        /// texture's own format and size. If no texture matches, oldAtvf is left untouched.
        /// </summary>
        public static void SetImageByte(AssetTypeValueField oldAtvf)
        {
            var manager = new AssetsManager();
            var fileInstance = manager.LoadAssetsFile(Tools.GetDinkumTmpPath(), true);
            manager.LoadClassPackage(Tools.GetClassDataPath());
            manager.LoadClassDatabaseFromPackage(fileInstance.file.typeTree.unityVersion, false);
            List<AssetFileInfoEx> texture2Ds = AssetHelper.GetAssetsOfType(fileInstance.table, 28);
            foreach (var texture2DInfo in texture2Ds)
            {
                AssetTypeValueField texture2DBaseField = manager.GetTypeInstance(fileInstance.file, texture2DInfo, false).GetBaseField(0);
                AssetTypeValueField m_Name = texture2DBaseField.Get("m_Name");
                if (GetName(m_Name).Equals(Texture2DName))
                {
                    var texture = TextureFile.ReadTextureFile(texture2DBaseField);

                    byte[] data = texture.GetTextureData(fileInstance);
                    int width = texture.m_Width;
                    int height = texture.m_Height;
                    // Encode gets the decoded bytes with the source format, width and height, so
                    // the new bytes agree with the sizes written next. For a 1024 by 1024 atlas,
                    // oldAtvf gets 1024 for both.
                    var imageData = new AssetTypeByteArray(TextureFile.Encode(data, (TextureFormat)texture.m_TextureFormat, width, height));
                    oldAtvf.Get("image data").GetValue().Set(imageData);
                    oldAtvf.Get("m_Width").GetValue().Set(width);
                    oldAtvf.Get("m_Height").GetValue().Set(height);
                    // This size is taken from the source asset, not computed from the new byte
                    // array.
                    oldAtvf.Get("m_CompleteImageSize").GetValue().Set(texture2DBaseField.Get("m_CompleteImageSize").GetValue().AsInt());
                    // Zeroing offset and size and emptying path leaves oldAtvf without a reference
                    // to a separate stream, so the bytes written into image data above describe
                    // the texture.
                    oldAtvf.Get("m_StreamData").Get("offset").GetValue().Set(0);
                    oldAtvf.Get("m_StreamData").Get("size").GetValue().Set(0);
                    oldAtvf.Get("m_StreamData").Get("path").GetValue().Set("");

                    manager.UnloadAllAssetsFiles();
                    return;
                }
            }
            manager.UnloadAllAssetsFiles();
        }

        /// <summary>
        /// Same lookup as GetMonoBehaviour, but for materials and using the plain type tree. It
        /// returns null when nothing carries MaterialName.
        /// </summary>
        public static AssetTypeValueField GetMaterial()
        {
            var manager = new AssetsManager();
            var fileInstance = manager.LoadAssetsFile(Tools.GetDinkumTmpPath(), true);
            manager.LoadClassPackage(Tools.GetClassDataPath());
            manager.LoadClassDatabaseFromPackage(fileInstance.file.typeTree.unityVersion, false);
            List<AssetFileInfoEx> materials = AssetHelper.GetAssetsOfType(fileInstance.table, 21);
            foreach (var materialInfo in materials)
            {
                AssetTypeValueField materialBaseField = manager.GetTypeInstance(fileInstance.file, materialInfo, false).GetBaseField(0);
                AssetTypeValueField m_Name = materialBaseField.Get("m_Name");
                if (GetName(m_Name).Equals(MaterialName))
                {
                    manager.UnloadAllAssetsFiles();
                    return materialBaseField;
                }
            }
            manager.UnloadAllAssetsFiles();
            return null;
        }

        /// <summary>
        /// Returns "unknow" when the field is a dummy or has no value. That placeholder never
        /// equals the three lookup names, so such assets are skipped.
        /// </summary>
        public static string GetName(AssetTypeValueField m_Name)
        {
            var curName = "unknow";
            if (!m_Name.IsDummy())
            {
                var atv = m_Name.GetValue();
                if (atv != null)
                {
                    curName = atv.AsString();
                }
            }
            return curName;
        }

        /// <summary>
        /// Merges the listed fields of monoBehaviourBf into the template from GetMonoBehaviour, and
        /// fields not listed keep the template's values. If no template exists, monoBehaviourBf
        /// stays unchanged.
        /// </summary>
        public static void SetTmpMonoBehaviour(AssetTypeValueField monoBehaviourBf)
        {
            var oldMonoBehaviourBf = GetMonoBehaviour();
            if (oldMonoBehaviourBf == null)
            {
                return;
            }

            oldMonoBehaviourBf.Get("m_GameObject").SetChildrenList(monoBehaviourBf.Get("m_GameObject").GetChildrenList());
            oldMonoBehaviourBf.Get("m_Script").SetChildrenList(monoBehaviourBf.Get("m_Script").GetChildrenList());
            oldMonoBehaviourBf.Get("m_Name").GetValue().Set(monoBehaviourBf.Get("m_Name").GetValue().AsString());
            oldMonoBehaviourBf.Get("hashCode").GetValue().Set(monoBehaviourBf.Get("hashCode").GetValue().AsInt64());
            oldMonoBehaviourBf.Get("material").SetChildrenList(monoBehaviourBf.Get("material").GetChildrenList());
            oldMonoBehaviourBf.Get("materialHashCode").GetValue().Set(monoBehaviourBf.Get("materialHashCode").GetValue().AsInt64());
            oldMonoBehaviourBf.Get("m_SourceFontFileGUID").GetValue().Set(monoBehaviourBf.Get("m_SourceFontFileGUID").GetValue().AsString());
            oldMonoBehaviourBf.Get("m_SourceFontFile").SetChildrenList(monoBehaviourBf.Get("m_SourceFontFile").GetChildrenList());
            oldMonoBehaviourBf.Get("m_FaceInfo").SetChildrenList(monoBehaviourBf.Get("m_FaceInfo").GetChildrenList());
            oldMonoBehaviourBf.Get("m_AtlasTextures").SetChildrenList(monoBehaviourBf.Get("m_AtlasTextures").GetChildrenList());
            oldMonoBehaviourBf.Get("m_CreationSettings").Get("sourceFontFileGUID").GetValue().Set(monoBehaviourBf.Get("m_CreationSettings").Get("sourceFontFileGUID").GetValue().AsString());
            oldMonoBehaviourBf.Get("m_CreationSettings").Get("referencedFontAssetGUID").GetValue().Set(monoBehaviourBf.Get("m_CreationSettings").Get("referencedFontAssetGUID").GetValue().AsString());
            oldMonoBehaviourBf.Get("m_CreationSettings").Get("referencedTextAssetGUID").GetValue().Set(monoBehaviourBf.Get("m_CreationSettings").Get("referencedTextAssetGUID").GetValue().AsString());
            // This comes last so every copy above reads from monoBehaviourBf before its children
            // are replaced by the template's.
            monoBehaviourBf.SetChildrenList(oldMonoBehaviourBf.GetChildrenList());
        }
    }
}
