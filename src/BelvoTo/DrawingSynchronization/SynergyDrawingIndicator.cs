/*
 * Draws a line between two transforms as a stretched cylinder with a narrower inner cylinder,
 * re-fitted every LateUpdate. Init must be called first: it clones the outer material and builds
 * both cylinders without colliders. The inner cylinder shrinks as the ends move apart. Color comes
 * from SetColor, and its alpha is kept only while tracing. The line object sits outside this
 * object's hierarchy, so its active state is mirrored here and it is destroyed together with the
 * cloned material.
 */
using UnityEngine;

namespace BelvoTo.DrawingSynchronization {
  public class SynergyDrawingIndicator : MonoBehaviour {
    /// <summary>
    /// Half-length at which the inner line reaches zero width.
    /// </summary>
    const float _sublineDistance = 0.3f;

    Mesh _mesh;
    Transform _lineStartObj;
    Transform _lineEndObj;
    Transform _line;
    GameObject _lineGo;
    Transform _subLine;
    float _thickness;
    Material _lineMaterial;

    // Color def
    float _lineMaterialBaseAlpha = 1;
    Color _latestColor = Color.white;
    const string colorName = "_BaseColor";

    bool _tracing;

    public void Init(Transform lineStart, Transform lineEnd, Material innerMat, Material outerMat, float thickness) {
      _lineMaterial = new Material(outerMat);
      // The clone renders ten queue slots after the outer material it was copied from.
      _lineMaterial.renderQueue = outerMat.renderQueue + 10;
      _lineMaterialBaseAlpha = _lineMaterial.GetColor(colorName).a;
      _lineStartObj = lineStart;
      _lineEndObj = lineEnd;

      _thickness = thickness;
      _lineGo = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
      _lineGo.name = "SynergyDrawingIndicator";
      Destroy(_lineGo.GetComponent<Collider>());
      _lineGo.GetComponent<Renderer>().material = _lineMaterial;
      _line = _lineGo.transform;
      _subLine = GameObject.CreatePrimitive(PrimitiveType.Cylinder).transform;
      Destroy(_subLine.GetComponent<Collider>());
      // Identity local values make the inner cylinder take the outer one's length and thickness
      // exactly.
      _subLine.SetParent(_line, false);
      _subLine.localPosition = Vector3.zero;
      _subLine.localRotation = Quaternion.identity;
      _subLine.localScale = Vector3.one;
      _subLine.GetComponent<Renderer>().material = innerMat;
      UpdateLinePos();
    }

    void OnEnable() {
      // Checked because OnEnable can run before Init has built the line.
      if (_lineGo != null) {
        _lineGo.SetActive(true);
      }
    }

    void OnDisable() {
      if (_lineGo != null) {
        _lineGo.SetActive(false);
      }
    }

    public void CleanupBeforeDestroy() {
      if (_lineGo != null) {
        Destroy(_lineGo);
        _lineGo = null;
      }
      if (_lineMaterial != null) {
        Destroy(_lineMaterial);
        _lineMaterial = null;
      }
    }

    public void OnDestroy() {
      Debug.LogError("SynergyDrawingIndicator Destroy this " + GetInstanceID() + " go " + gameObject.GetInstanceID());
      CleanupBeforeDestroy();
    }

    void LateUpdate() {
      UpdateLinePos();
    }

    void UpdateLinePos() {
      Vector3 linePosition1 = _lineStartObj.position;
      Vector3 linePosition2 = _lineEndObj.position;
      Vector3 lineCenterPos = (linePosition1 + linePosition2) * 0.5f;
      _line.position = lineCenterPos;

      Vector3 towards = linePosition1 - linePosition2;
      // A Unity cylinder primitive is 2 units tall, so scaling y by half the distance spans the
      // ends; ends 1 unit apart give a half-height of 0.5.
      float halfHeight = towards.magnitude * 0.5f;
      towards.Normalize();
      // A vector perpendicular to the line serves as forward, so the cylinder's up axis lies along
      // the line.
      Vector3 towardsCross = Vector3.Cross(Vector3.Cross(towards, Vector3.up), towards);
      _line.rotation = Quaternion.LookRotation(towardsCross, towards);
      _line.localScale = new Vector3(_thickness, halfHeight, _thickness);

      // For example, a half-height of 0.15 gives width 0.5, and 0.3 or more gives 0, hiding the
      // inner line.
      float subLineWidthScale = Mathf.Clamp01(1f - Mathf.InverseLerp(0, _sublineDistance, halfHeight));
      _subLine.localScale = new Vector3(subLineWidthScale, 1f, subLineWidthScale);
    }

    internal void SetTracing(bool tracing) {
      _tracing = tracing;
      UpdateColor();
    }

    internal void SetColor(Color color) {
      _latestColor = color;
      UpdateColor();
    }

    void UpdateColor() {
      var color = _latestColor;
      // Outside tracing, the incoming alpha is replaced by the material's original alpha.
      if (!_tracing) {
        color.a = _lineMaterialBaseAlpha;
      }
      _lineMaterial.SetColor(colorName, color);
    }
  }
}
