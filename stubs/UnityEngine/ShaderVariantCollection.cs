// Stand-in for UnityEngine.ShaderVariantCollection (Unity engine; not the engine's code).
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class ShaderVariantCollection : Object
    {
        private readonly List<ShaderVariant> _variants = new List<ShaderVariant>();

        public int variantCount => _variants.Count;

        /// <summary>Adds the variant unless it is already listed.</summary>
        public bool Add(ShaderVariant variant)
        {
            foreach (ShaderVariant existing in _variants)
            {
                if (existing.shader == variant.shader && existing.passType == variant.passType)
                {
                    return false;
                }
            }

            _variants.Add(variant);
            return true;
        }

        /// <summary>Nothing to compile without a graphics device.</summary>
        public void WarmUp()
        {
        }

        public struct ShaderVariant
        {
            public Shader shader;
            public PassType passType;

            public ShaderVariant(Shader shader, PassType passType)
            {
                this.shader = shader;
                this.passType = passType;
            }
        }
    }
}
