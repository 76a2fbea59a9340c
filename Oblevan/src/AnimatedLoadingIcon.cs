/*
 * Rotates the first child bar around z each frame, easing each turn through an animation curve and
 * keeping the bar's starting angle as an offset.
 */
using UnityEngine;
using TMPro;

[SelectionBase()]
public class AnimatedLoadingIcon : MonoBehaviour
{
    [SerializeField]
    AnimationCurve curve;
    [SerializeField]
    float speed;

    RectTransform bar;
    float offset;

    public bool isVisible { get { return gameObject.activeInHierarchy; } set { gameObject.SetActive(value); } }

    void Awake()
    {
        bar = (RectTransform)transform.GetChild(0);
        offset = bar.localEulerAngles.z;
    }

    void Update()
    {
        // Scaling by 1/360 makes speed degrees per second, so with speed 90, t cycles from 0 to 1
        // every 4 seconds.
        float t = (Time.time * speed * 0.0027777778f) % 1;
        float newRot = (-1 * curve.Evaluate(t) * 360 + offset) % 360;
        bar.localEulerAngles = new Vector3(0, 0, newRot);
    }
}
