// Stand-in for the Unity engine's UI: events, event-system handlers, UI components, RectTransform and Canvas (plain .NET replacement; not the engine; nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events {
	public delegate void UnityAction();
	public delegate void UnityAction<T>(T arg);

	// Serializable, so a cloned object gets its own copy of the listeners instead of sharing the original's list.
	[Serializable]
	public class UnityEvent {
		List<UnityAction> calls = new List<UnityAction>();
		public void AddListener(UnityAction call) { calls.Add(call); }
		public void Invoke() { foreach (var c in calls.ToArray()) c(); }
	}

	[Serializable]
	public class UnityEvent<T> {
		List<UnityAction<T>> calls = new List<UnityAction<T>>();
		public void AddListener(UnityAction<T> call) { calls.Add(call); }
		public void Invoke(T arg) { foreach (var c in calls.ToArray()) c(arg); }
	}
}

namespace UnityEngine.EventSystems {
	public class UIBehaviour : MonoBehaviour {
		protected virtual void OnEnable() { }
		protected virtual void OnDisable() { }
	}

	public class EventSystem : UIBehaviour {
		public static EventSystem current { get; private set; }
		protected override void OnEnable() { current = this; }
		protected override void OnDisable() { if (current == this) current = null; }
		// No pointer is ever routed to UI elements here (they are reached through their handlers and events), so no pointer is over one.
		public bool IsPointerOverGameObject(int pointerId) { return false; }
	}

	public class PointerEventData {
		public Vector2 position, delta;
	}

	public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
	public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
	public interface IDragHandler { void OnDrag(PointerEventData eventData); }
	public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
}

namespace UnityEngine.UI {
	public struct UIVertex {
		public Vector3 position;
		public Color32 color;
	}

	public class VertexHelper {
		internal readonly List<UIVertex> vertices = new List<UIVertex>();
		internal readonly List<int> indices = new List<int>();
		public void Clear() { vertices.Clear(); indices.Clear(); }
		public void AddVert(UIVertex v) { vertices.Add(v); }
		public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
	}

	// Keeps the geometry its OnPopulateMesh builds (rebuilt when enabled or recoloured); nothing draws it.
	[RequireComponent(typeof(RectTransform))]
	public class Graphic : UIBehaviour {
		Color graphicColor = Color.white;
		internal readonly VertexHelper mesh = new VertexHelper();
		public Color color { get { return graphicColor; } set { graphicColor = value; Rebuild(); } }
		public RectTransform rectTransform { get { return transform as RectTransform; } }
		/// <summary>
		/// Gives null; Unity's Graphic gives the default white texture.
		/// </summary>
		public virtual Texture mainTexture { get { return null; } }
		/// <summary>
		/// Gives the rect unchanged; Unity rounds it to whole pixels when the canvas is pixel
		/// perfect and not in world space.
		/// </summary>
		public Rect GetPixelAdjustedRect() { return rectTransform.rect; }
		public void SetMaterialDirty() { }
		protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
		protected override void OnEnable() { Rebuild(); }
		void Rebuild() { if (isActiveAndEnabled) OnPopulateMesh(mesh); }
	}

	public class MaskableGraphic : Graphic { }

	public class Image : MaskableGraphic {
		float fill = 1f;
		/// <summary>
		/// Image does not override mainTexture, so it stays null with a sprite set, unlike Unity,
		/// which gives the sprite's texture.
		/// </summary>
		public Sprite sprite;
		public float fillAmount { get { return fill; } set { fill = Mathf.Clamp01(value); } }
	}

	public class RawImage : MaskableGraphic {
		/// <summary>
		/// mainTexture stays null here too; Unity's RawImage gives this texture when one is set.
		/// </summary>
		public Texture texture;
	}

	public class Selectable : UIBehaviour {
		public bool interactable = true;
		public bool IsInteractable() {
			if (!interactable || !isActiveAndEnabled) return false;
			foreach (var g in GetComponentsInParent<CanvasGroup>()) if (!g.interactable) return false;
			return true;
		}
	}

	public class Button : Selectable {
		public UnityEvent onClick = new UnityEvent();
	}

	public class Slider : Selectable {
		[Serializable] public class SliderEvent : UnityEvent<float> { }
		float min, max = 1f, current;
		public SliderEvent onValueChanged = new SliderEvent();
		public float minValue { get { return min; } set { min = value; Set(current); } }
		public float maxValue { get { return max; } set { max = value; Set(current); } }
		public float value { get { return current; } set { Set(value); } }
		void Set(float v) {
			v = Mathf.Clamp(v, min, max);
			if (v == current) return;
			current = v;
			onValueChanged.Invoke(v);
		}
	}

	public class InputField : Selectable {
		public string text = "";
	}

	// The only layout done here: a preferred size, once set, becomes the element's size.
	public class LayoutElement : UIBehaviour {
		float width = -1f, height = -1f;
		public float preferredWidth { get { return width; } set { width = value; Apply(); } }
		public float preferredHeight { get { return height; } set { height = value; Apply(); } }
		void Apply() {
			if (!(transform is RectTransform rt)) return;
			rt.sizeDelta = new Vector2(width >= 0 ? width : rt.sizeDelta.x, height >= 0 ? height : rt.sizeDelta.y);
		}
	}
}

namespace UnityEngine {
	// Plain rectangle: anchoredPosition is the local position, the rect comes from sizeDelta and pivot (no layout engine).
	public class RectTransform : Transform {
		public enum Axis { Horizontal, Vertical }
		public Vector2 sizeDelta;
		public Vector2 pivot = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
		public Vector2 anchoredPosition { get { return localPosition; } set { localPosition = new Vector3(value.x, value.y, localPosition.z); } }
		public Vector3 anchoredPosition3D { get { return localPosition; } set { localPosition = value; } }
		public Rect rect { get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); } }
		public void SetSizeWithCurrentAnchors(Axis axis, float size) {
			// Sets sizeDelta to the size outright; Unity subtracts the parent's size times the
			// anchor spread, so both agree only where anchorMin equals anchorMax.
			if (axis == Axis.Horizontal) sizeDelta.x = size; else sizeDelta.y = size;
		}
		// Bottom-left, top-left, top-right, bottom-right, in world space.
		public void GetWorldCorners(Vector3[] corners) {
			Rect r = rect;
			corners[0] = TransformPoint(new Vector3(r.x, r.y, 0));
			corners[1] = TransformPoint(new Vector3(r.x, r.y + r.height, 0));
			corners[2] = TransformPoint(new Vector3(r.x + r.width, r.y + r.height, 0));
			corners[3] = TransformPoint(new Vector3(r.x + r.width, r.y, 0));
		}
	}

	// A null camera means a screen-space overlay canvas, where world units are pixels.
	public static class RectTransformUtility {
		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) { return cam == null ? (Vector2)worldPoint : (Vector2)cam.WorldToScreenPoint(worldPoint); }
		public static bool RectangleContainsScreenPoint(RectTransform rt, Vector2 screenPoint, Camera cam) {
			Vector3 world = screenPoint;
			if (cam != null) {
				Ray ray = cam.ScreenPointToRay(screenPoint);
				if (!new Plane(rt.rotation * Vector3.back, rt.position).Raycast(ray, out float enter)) return false;
				world = ray.GetPoint(enter);
			}
			Vector3 p = rt.InverseTransformPoint(world);
			Rect r = rt.rect;
			return p.x >= r.x && p.x <= r.x + r.width && p.y >= r.y && p.y <= r.y + r.height;
		}
	}

	public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

	public class Canvas : Behaviour {
		public RenderMode renderMode;
		public Camera worldCamera;
		public float scaleFactor = 1f;
	}

	public class CanvasGroup : Behaviour {
		float groupAlpha = 1f;
		public float alpha { get { return groupAlpha; } set { groupAlpha = Mathf.Clamp01(value); } }
		public bool interactable = true;
	}
}
