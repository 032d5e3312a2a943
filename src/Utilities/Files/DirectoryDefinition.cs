/*
 * A serializable pair of a relative path and a base-location kind, resolved to an absolute path
 * under one of Unity's data folders. CreateDirectory uses that resolved path, so the directory
 * type must be set before the directory is created.
 */
using System.IO;
using UnityEngine;

namespace DialogueSystem.Runtime.Utilities.Files
{
    [System.Serializable]
    public class DirectoryDefinition
    {
        [SerializeField] private string relativePath;
        [SerializeField] private DirectoryType directoryType;

        public string AbsolutePath
        {
            get
            {
                switch (directoryType)
                {
                    case DirectoryType.PersistentData:
                        // If RelativePath is itself rooted, Path.Combine returns it unchanged and
                        // the base folder is ignored.
                        return Path.Combine(Application.persistentDataPath, RelativePath);
                    case DirectoryType.StreamingAssets:
                        return Path.Combine(Application.streamingAssetsPath, RelativePath);
                    case DirectoryType.Temp:
                        return Path.Combine(Application.temporaryCachePath, RelativePath);
                }

                // Reached only by a DirectoryType value outside the three named ones, for example
                // one cast from 5, which yields the relative path as given.
                return RelativePath;
            }
        }

        public string RelativePath
        {
            get => relativePath;
            set => relativePath = value;
        }

        public void SetDirectoryType(DirectoryType type)
        {
            directoryType = type;
        }

        public void CreateDirectory()
        {
            if (Directory.Exists(AbsolutePath))
                return;
            // CreateDirectory also creates any missing parent folders.
            Directory.CreateDirectory(AbsolutePath);
        }

        public enum DirectoryType
        {
            /// <summary>
            /// Unity stores the enum by its number, so these values must stay fixed for saved
            /// assets to keep their kind.
            /// </summary>
            PersistentData = 0,
            StreamingAssets = 1,
            Temp = 2
        }
    }
}
