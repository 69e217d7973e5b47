// Stand-in for TextMesh Pro's text components and font asset (TMPro package is not rebuilt; see README).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
    }

    // Text, colour and font of a label; nothing is laid out or drawn.
    public abstract class TMP_Text : Graphic
    {
        [SerializeField] protected string m_text = "";
        [SerializeField] protected TMP_FontAsset m_fontAsset;
        [SerializeField] protected Material m_sharedMaterial;

        public virtual string text
        {
            get { return m_text; }
            set { m_text = value; }
        }

        // The colour's alpha.
        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public TMP_FontAsset font
        {
            get { return m_fontAsset; }
            set { m_fontAsset = value; }
        }

        public virtual Material fontSharedMaterial
        {
            get { return m_sharedMaterial; }
            set { m_sharedMaterial = value; }
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
