// Stand-in for Unity's UI (uGUI), its event system and TextMeshPro: components that hold their values and raise their events.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems {
/// <summary>
/// Imitates uGUI, its event system and TextMeshPro as plain holders of values. Setters raise their
/// change events only when the value changes, and nothing draws or lays out.
/// </summary>
public class UIBehaviour : MonoBehaviour { }
public class EventSystem : UIBehaviour {
  public static EventSystem current { get; private set; }
  GameObject selected;
  private void OnEnable() => current = this;
  public void SetSelectedGameObject(GameObject value) => selected = value;
}
public class PointerEventData {
  public PointerEventData(EventSystem eventSystem) { }
  public Vector2 scrollDelta { get; set; }
}
}

namespace UnityEngine.UI {
public class Graphic : UIBehaviour {
  public Color color = new Color(1, 1, 1);
  public bool raycastTarget = true;
  public RectTransform rectTransform => (RectTransform)transform;
}
public class MaskableGraphic : Graphic { }
public class Image : MaskableGraphic {
  public enum Type { Simple, Sliced }
  public Sprite sprite;
  public Type type;
  public bool fillCenter = true, preserveAspect;
  public float pixelsPerUnitMultiplier = 1;
}
public class RectMask2D : UIBehaviour { }
public class Shadow : UIBehaviour {
  public Color effectColor;
  public Vector2 effectDistance;
}
public class Outline : Shadow { }
public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor; }
public struct SpriteState { }
public class Selectable : UIBehaviour {
  public enum Transition { None, ColorTint, SpriteSwap }
  public bool interactable = true;
  public Graphic targetGraphic;
  public Transition transition = Transition.ColorTint;
  public SpriteState spriteState;
  public ColorBlock colors;
}
public class Button : Selectable {
  public class ButtonClickedEvent : UnityEvent { }
  public ButtonClickedEvent onClick = new ButtonClickedEvent();
}
public class Toggle : Selectable {
  public class ToggleEvent : UnityEvent<bool> { }
  public Graphic graphic;
  public ToggleEvent onValueChanged = new ToggleEvent();
  bool on;
  public bool isOn { get => on; set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
  public void SetIsOnWithoutNotify(bool value) => on = value;
}
public class Slider : Selectable {
  public enum Direction { LeftToRight }
  public class SliderEvent : UnityEvent<float> { }
  public RectTransform fillRect, handleRect;
  public Direction direction;
  public float minValue, maxValue = 1;
  public bool wholeNumbers;
  public SliderEvent onValueChanged = new SliderEvent();
  float current;
  /// <summary>
  /// wholeNumbers is never applied, so the value is only clamped; Unity also rounds it when
  /// wholeNumbers is set.
  /// </summary>
  public float value { get => current; set { var v = Mathf.Clamp(value, minValue, maxValue); if (v == current) return; current = v; onValueChanged.Invoke(v); } }
  public void SetValueWithoutNotify(float input) => current = Mathf.Clamp(input, minValue, maxValue);
}
public class Scrollbar : Selectable {
  public enum Direction { BottomToTop }
  public RectTransform handleRect;
  public Direction direction;
}
public class ScrollRect : UIBehaviour {
  public enum MovementType { Clamped }
  public RectTransform viewport, content;
  public bool horizontal = true, vertical = true, inertia = true;
  public float scrollSensitivity = 1;
  public MovementType movementType;
  public Scrollbar verticalScrollbar;
  /// <summary>
  /// The body is empty: this stub has no scroll velocity, and OnScroll moves the content at once.
  /// </summary>
  public void StopMovement() { }
  /// <summary>Wheel down (negative y) moves the content up, clamped to what lies below the viewport.</summary>
  public virtual void OnScroll(PointerEventData data) {
    if (!vertical || content == null) return;
    float max = Mathf.Max(0, content.rect.height - viewport.rect.height);
    content.anchoredPosition = new Vector2(content.anchoredPosition.x, Mathf.Clamp(content.anchoredPosition.y - data.scrollDelta.y * scrollSensitivity, 0, max));
  }
}
}

namespace TMPro {
using UnityEngine;
public enum TextAlignmentOptions { MidlineLeft, MidlineRight, Center }
public enum FontStyles { Normal, Bold }
public enum TextWrappingModes { NoWrap, Normal }
public enum TextOverflowModes { Overflow, Ellipsis }
public class TMP_FontAsset : ScriptableObject { }
public class TMP_Text : UnityEngine.UI.MaskableGraphic {
  public string text = "";
  public TMP_FontAsset font;
  public Material fontSharedMaterial;
  public float fontSize = 36;
  public TextAlignmentOptions alignment;
  public bool richText = true;
  public TextWrappingModes textWrappingMode;
  public TextOverflowModes overflowMode;
  public FontStyles fontStyle;
}
public class TextMeshProUGUI : TMP_Text { }
public class TMP_InputField : UnityEngine.UI.Selectable {
  public enum LineType { SingleLine }
  public class OnChangeEvent : UnityEvent<string> { }
  public TMP_Text textComponent;
  public RectTransform textViewport;
  public LineType lineType;
  public UnityEngine.UI.Graphic placeholder;
  public OnChangeEvent onValueChanged = new OnChangeEvent();
  string current = "";
  public string text {
    get => current;
    set {
      if (current == (value ?? "")) return; current = value ?? "";
      if (textComponent != null) textComponent.text = current;
      if (placeholder != null) placeholder.enabled = current.Length == 0;
      onValueChanged.Invoke(current);
    }
  }
}
}
