/*
 * Base component that owns a point-cloud material built from the shader named by the subclass,
 * along with the chosen Appearance and Colors. Awake finds the shader, creates the material and
 * lets the subclass apply settings through UpdateMaterial, which Start and Reset call again.
 * setCustomShader swaps in another shader, switches the appearance to Custom and locks the
 * appearance setter. unsetCustomShader later restores the previous appearance.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Dalnedex.Runtime.Core
{
    [AddComponentMenu("")]
    public abstract class OctopclAbstractAppearance : MonoBehaviour
    {
        public abstract bool IsSupported(Appearance app);

        protected abstract string ShaderName();
        public abstract void UpdateMaterial();
        [FormerlySerializedAs("_shader")]
        [SerializeField]
        [HideInInspector]
        protected Shader m_shader = null;
        [FormerlySerializedAs("_material")]
        [SerializeField]
        [HideInInspector]
        protected Material m_material = null;
        [SerializeField]
        [HideInInspector]
        protected Appearance _appearance = Appearance.AdaptativeConeSplat;

        public Appearance appearance
        {
            get => _appearance;
            // Ignored while a custom shader is set, so leaving Custom requires unsetCustomShader.
            set
            {
                if (!locked)
                    _appearance = value;
            }
        }

        public Material Material => m_material;

        [SerializeField]
        [HideInInspector]
        public Colors colors = Colors.RGB;
        
        private Material m_materialResetValue;

        /// <summary>
        /// False when no shader is set or when the shader's name differs from ShaderName, as it
        /// does after most calls to setCustomShader.
        /// </summary>
        public bool validShader()
        {
            if (m_shader == null) return false;
            if (m_shader.name == ShaderName()) return true;
            return false;
        }


        [SerializeField]
        [HideInInspector]
        private bool _shader_locked = false;

        [SerializeField]
        [HideInInspector]
        public bool locked { get { return _shader_locked; } }

        private Appearance _appearance_cache = Appearance.Point;

        /// <summary>
        /// Records the pre-Custom appearance only when the current one is not Custom, so a second
        /// call keeps the first value. It relies on the m_material that Awake creates.
        /// </summary>
        public virtual void setCustomShader(Shader custom_shader)
        {
            m_shader = custom_shader;
            m_material.shader = m_shader;

            if (appearance != Appearance.Custom)
                _appearance_cache = appearance;

            _appearance = Appearance.Custom;
            _shader_locked = true;
            UpdateMaterial();
        }

        /// <summary>
        /// The remembered appearance starts as Point, so that is what is restored if the appearance
        /// was Custom without a remembered value. Called without Custom set, it only unlocks and
        /// reapplies settings.
        /// </summary>
        public void unsetCustomShader()
        {
            if (_appearance == Appearance.Custom)
                _appearance = _appearance_cache;

            _shader_locked = false;
            UpdateMaterial();
        }

        protected virtual void Awake()
        {
            m_shader = Shader.Find(ShaderName());
            m_material = new Material(m_shader) { name = "pcl_material", shader = m_shader };
            // Keeps a reference to the material created here so that Reset can reinstate it.
            m_materialResetValue = m_material;
            UpdateMaterial();
        }

        private void Start()
        {
            UpdateMaterial();
        }

        /// <summary>
        /// Unity calls Reset from the editor, possibly before Awake has run, in which case the kept
        /// material is still null.
        /// </summary>
        protected virtual void Reset()
        {
            m_shader = Shader.Find(ShaderName());
            m_material = m_materialResetValue;
            UpdateMaterial();
        }

    }

}
