// Stand-in for Unity UI (uGUI) and TextMeshPro: graphics whose dirty meshes are rebuilt through
// OnPopulateMesh into a VertexHelper that keeps the vertices, texts that hold their text, and
// the slider, toggle and button whose events fire when they are operated.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void Invoke(T0 arg) { foreach (UnityAction<T0> a in listeners.ToArray()) a(arg); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
    }
}

namespace UnityEngine.UI
{
    public class VertexHelper
    {
        private readonly List<Vector3> positions = new List<Vector3>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount { get { return positions.Count; } }

        public void Clear() { positions.Clear(); indices.Clear(); }

        /// <summary>
        /// Only the position is kept here; color and uv0 are ignored, while Unity's VertexHelper
        /// stores both with each vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
        {
            positions.Add(position);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            indices.Add(idx0); indices.Add(idx1); indices.Add(idx2);
        }
    }

    public abstract class Graphic : EventSystems.UIBehaviour
    {
        private static readonly HashSet<Graphic> dirty = new HashSet<Graphic>();
        private Color color_ = Color.white;
        private readonly VertexHelper mesh = new VertexHelper();

        public Color color { get { return color_; } set { color_ = value; SetVerticesDirty(); } }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform { get { return transform as RectTransform; } }
        public Canvas canvas { get { return GetComponentInParent<Canvas>(); } }

        /// <summary>Host side: the vertices and triangles of the last mesh this graphic built.</summary>
        public int vertexCount { get { return mesh.currentVertCount; } }

        public virtual void SetVerticesDirty() { dirty.Add(this); }

        protected override void OnEnable() { SetVerticesDirty(); }

        /// <summary>Default mesh: one quad over the rect.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            RectTransform rt = rectTransform;
            Rect r = rt != null ? rt.rect : new Rect(-50f, -50f, 100f, 100f);
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector2.zero);
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, Vector2.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector2.zero);
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, Vector2.zero);
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        public void Rebuild()
        {
            mesh.Clear();
            OnPopulateMesh(mesh);
            foreach (BaseMeshEffect effect in GetComponents<BaseMeshEffect>())
                if (effect.isActiveAndEnabled) effect.ModifyMesh(mesh);
        }

        /// <summary>Canvas update: every dirty, active graphic under a canvas rebuilds its mesh.</summary>
        internal static void RebuildDirty()
        {
            foreach (Graphic g in dirty.ToArray())
            {
                if (!Alive(g)) { dirty.Remove(g); continue; }
                if (!g.isActiveAndEnabled || g.canvas == null) continue;
                dirty.Remove(g);
                try { g.Rebuild(); }
                catch (Exception e) { PlayerLoop.ExceptionHandler(e); }
            }
        }
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public float fillAmount { get; set; } = 1f;
    }

    public class Text : MaskableGraphic
    {
        private string text_ = "";
        /// <summary>
        /// The mesh stays the inherited single quad whatever the text, whereas Unity's Text builds
        /// quads from the glyphs.
        /// </summary>
        public string text { get { return text_; } set { text_ = value ?? ""; SetVerticesDirty(); } }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public abstract class BaseMeshEffect : EventSystems.UIBehaviour
    {
        public abstract void ModifyMesh(VertexHelper vh);
    }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
        /// <summary>
        /// Does nothing in this stub, so Shadow and Outline leave the vertex count unchanged;
        /// Unity's Shadow adds an offset copy of the vertices and Outline adds four.
        /// </summary>
        public override void ModifyMesh(VertexHelper vh) { }
    }

    public class Outline : Shadow { }

    public class RectMask2D : EventSystems.UIBehaviour { }

    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }

    public class Selectable : EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Slider : Selectable
    {
        private float value_;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public UnityEvent<float> onValueChanged { get; } = new UnityEvent<float>();

        public float value
        {
            get { return value_; }
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue);
                if (wholeNumbers) v = Mathf.Round(v);
                if (v == value_) return;
                value_ = v;
                onValueChanged.Invoke(v);
            }
        }

        /// <summary>
        /// Clamps but never rounds, even with wholeNumbers set, unlike Unity's Slider, which rounds
        /// here as its value setter does.
        /// </summary>
        public void SetValueWithoutNotify(float v) { value_ = Mathf.Clamp(v, minValue, maxValue); }
    }

    public class Toggle : Selectable
    {
        private bool isOn_;
        public UnityEvent<bool> onValueChanged { get; } = new UnityEvent<bool>();

        public bool isOn
        {
            get { return isOn_; }
            set { if (isOn_ == value) return; isOn_ = value; onValueChanged.Invoke(value); }
        }

        public void SetIsOnWithoutNotify(bool value) { isOn_ = value; }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick { get; } = new UnityEvent();
    }
}

namespace TMPro
{
    public abstract class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        private string text_ = "";
        /// <summary>
        /// Setting text only marks the mesh dirty, and the inherited one-quad mesh ignores it; real
        /// TextMeshPro builds a quad for each visible character.
        /// </summary>
        public string text { get { return text_; } set { text_ = value ?? ""; SetVerticesDirty(); } }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public bool enableWordWrapping { get; set; } = true;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
