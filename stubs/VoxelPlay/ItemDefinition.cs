// Stand-in for Voxel Play's ItemDefinition: an item the player can hold (a voxel, a torch, a tool),
// with its look as plain references and named properties.
using System;
using System.Globalization;
using UnityEngine;

namespace VoxelPlay {

    [CreateAssetMenu(menuName = "Voxel Play/Item Definition", fileName = "ItemDefinition", order = 102)]
    public partial class ItemDefinition : ScriptableObject {

        public string title;
        public ItemCategory category;
        public Texture2D icon;
        public VoxelDefinition voxelType;
        public ModelDefinition model;
        public GameObject prefab;
        public GameObject iconPrefab;
        public AudioClip useSound;
        public ItemProperty[] properties;

        /// <summary>The value of a named property converted to T, or the default when it is missing.</summary>
        public T GetPropertyValue<T>(string propertyName, T defaultValue = default(T)) {
            if (properties != null) {
                for (int k = 0; k < properties.Length; k++) {
                    if (properties[k].name == propertyName) {
                        if (typeof(T) == typeof(string)) return (T)(object)properties[k].value;
                        try {
                            return (T)Convert.ChangeType(properties[k].value, typeof(T), CultureInfo.InvariantCulture);
                        } catch (FormatException) {
                            return defaultValue;
                        }
                    }
                }
            }
            return defaultValue;
        }
    }
}
