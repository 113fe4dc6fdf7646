/*
 * Defines the editor's feature key strings and a dictionary helper that returns the stored value,
 * or a fallback when the key is missing.
 */
using System.Collections.Generic;

namespace CALTADEX.ImageEditor {
    public static class ImageEditorFeatures
    {
        public static readonly string featureOpenImage = "openimg";
        public static readonly string featureMultiplex = "multiplex";
        public static readonly string featureGuideImage = "guide";

        /// <summary>
        /// When the key is absent it returns def without adding it, so the dictionary is left
        /// unchanged.
        /// </summary>
        public static V valueForKeyOrDefault<K, V>(this IDictionary<K, V> d, K k, V def) {
            if(d.ContainsKey(k)) {
                return d[k];
            }
            return def;
        }
    }
}
