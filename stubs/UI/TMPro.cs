// Stand-in for TextMeshPro (TMPro): text components whose text info and glyph quads follow the text, and TMP_Dropdown.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    [Flags]
    public enum TMP_VertexDataUpdateFlags { None = 0, Vertices = 1, Uv0 = 2, Uv2 = 4, Uv4 = 8, Colors32 = 16, All = 255 }

    public partial class TMP_FontAsset : ScriptableObject
    {
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public bool isVisible;
        public int vertexIndex;
        public int materialReferenceIndex;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
        public Color32[] colors32;
    }

    public partial class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = new Vector3[0], colors32 = new Color32[0] } };

        public TMP_MeshInfo[] CopyMeshInfoVertexData()
        {
            var copy = new TMP_MeshInfo[meshInfo.Length];
            for (int i = 0; i < meshInfo.Length; i++)
                copy[i] = new TMP_MeshInfo { vertices = (Vector3[])meshInfo[i].vertices.Clone(), colors32 = (Color32[])meshInfo[i].colors32.Clone() };
            return copy;
        }
    }

    public class FastAction<A>
    {
        private readonly List<Action<A>> calls = new List<Action<A>>();
        public void Add(Action<A> call) => calls.Add(call);
        public void Remove(Action<A> call) => calls.Remove(call);
        public void Call(A a) { foreach (Action<A> c in calls.ToArray()) c(a); }
    }

    public static class TMPro_EventManager
    {
        public static readonly FastAction<UnityEngine.Object> TEXT_CHANGED_EVENT = new FastAction<UnityEngine.Object>();
    }

    public abstract partial class TMP_Text : MaskableGraphic
    {
        private static readonly Regex Tags = new Regex("<[^<>]*>");

        [SerializeField] protected string m_text = "";
        private float m_fontSize = 36f;
        private TMP_TextInfo m_TextInfo;
        private bool m_InfoDirty = true;

        public TMP_FontAsset font { get; set; }
        public Material fontMaterial { get; set; }
        public FontStyles fontStyle { get; set; }
        public float fontSize { get => m_fontSize; set { m_fontSize = value; m_InfoDirty = true; } }
        public override Color color { get => base.color; set { base.color = value; m_InfoDirty = true; } }
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }

        public virtual string text
        {
            get => m_text;
            set
            {
                value ??= "";
                if (m_text == value) return;
                m_text = value;
                m_InfoDirty = true;
                // Fires at once on assignment; TextMeshPro raises this event when it regenerates
                // the text mesh.
                TMPro_EventManager.TEXT_CHANGED_EVENT.Call(this);
            }
        }

        public void SetText(string sourceText) => text = sourceText;
        /// <summary>
        /// Uses .NET composite formatting, whereas TextMeshPro's SetText reads {0:N} as N decimal
        /// places.
        /// </summary>
        public void SetText(string sourceText, float arg0) => text = string.Format(CultureInfo.InvariantCulture, sourceText, arg0);

        private string Parsed(string s) => Tags.Replace(s ?? "", "");

        public TMP_TextInfo textInfo
        {
            get
            {
                if (m_TextInfo == null || m_InfoDirty) BuildTextInfo();
                return m_TextInfo;
            }
        }

        /// <summary>
        /// Both flags are ignored; in TextMeshPro ignoreActiveState lets inactive objects update.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreInactive = false, bool forceTextReParsing = false) => BuildTextInfo();

        /// <summary>
        /// Does nothing here, so vertex edits stay in textInfo; TextMeshPro pushes the changed mesh
        /// data to the rendered mesh.
        /// </summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags) { }

        // One quad per visible character (rich text tags removed) on a monospaced grid: half the font size wide,
        // lines 1.2 font sizes apart; corners bottom-left, top-left, top-right, bottom-right.
        private void BuildTextInfo()
        {
            m_TextInfo ??= new TMP_TextInfo();
            string s = Parsed(m_text);
            TMP_TextInfo info = m_TextInfo;
            if (info.characterInfo.Length < s.Length) info.characterInfo = new TMP_CharacterInfo[Math.Max(8, s.Length)];
            float w = fontSize * 0.5f, lineHeight = fontSize * 1.2f;
            int visible = 0, line = 0, col = 0;
            var quads = new List<Vector3>();
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                bool isVisible = !char.IsWhiteSpace(ch);
                info.characterInfo[i] = new TMP_CharacterInfo { character = ch, index = i, isVisible = isVisible, vertexIndex = visible * 4 };
                if (isVisible)
                {
                    float x = col * w, y = -line * lineHeight;
                    quads.Add(new Vector3(x, y - fontSize)); quads.Add(new Vector3(x, y));
                    quads.Add(new Vector3(x + w, y)); quads.Add(new Vector3(x + w, y - fontSize));
                    visible++;
                }
                if (ch == '\n') { line++; col = 0; } else col++;
            }
            info.characterCount = s.Length;
            var colors = new Color32[quads.Count];
            Array.Fill(colors, (Color32)color);
            info.meshInfo = new[] { new TMP_MeshInfo { vertices = quads.ToArray(), colors32 = colors } };
            m_InfoDirty = false;
        }

        public Vector2 GetPreferredValues()
        {
            string[] lines = Parsed(m_text).Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * fontSize * 0.5f, m_text.Length == 0 ? 0f : lines.Length * fontSize * 1.2f);
        }
    }

    public partial class TextMeshProUGUI : TMP_Text
    {
    }

    public partial class TextMeshPro : TMP_Text
    {
    }

    public partial class TMP_Dropdown : Selectable
    {
        [Serializable]
        public class OptionData
        {
            public string text;
            public OptionData() { }
        }

        [SerializeField] private List<OptionData> m_Options = new List<OptionData>();
        [SerializeField] private int m_Value;
        public TMP_Text captionText;

        public List<OptionData> options { get => m_Options; set { m_Options = value; RefreshShownValue(); } }

        public int value
        {
            get => m_Value;
            set
            {
                // No value-changed event is raised here; Unity's TMP_Dropdown invokes
                // onValueChanged after refreshing the shown value.
                value = Mathf.Clamp(value, 0, Math.Max(0, m_Options.Count - 1));
                if (value == m_Value) return;
                m_Value = value;
                RefreshShownValue();
            }
        }

        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value].text : "";
        }
    }
}
