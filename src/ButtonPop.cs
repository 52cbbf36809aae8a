/*
 * Raises a UI element while a pointer holds it and lowers it back after release, moving at a fixed
 * speed per second in Update. Pointer down records the starting height once, and OnEnable snaps
 * the element back to that height.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class ButtonPop : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    [SerializeField] private bool isDown;

    private float start_Position;

    public float distance;
    public float speed;
    private        bool           isPressed;
    private        RectTransform  transform;
    private        AudioSource    audioSource;

    public void OnPointerDown(PointerEventData eventData)
    {
        if(!isPressed) {
            start_Position = transform.localPosition.y;
            isPressed      = true;
        }
        isDown = true;        
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        isDown = false;
    }

    private void Awake()
    {
        transform = GetComponent<RectTransform>();
    }
    private void OnEnable()
    {
        // A recorded start of exactly 0 is treated as not yet recorded, so no reset happens in
        // that case.
        if(start_Position  != 0) {
            transform.localPosition = new Vector3(transform.localPosition.x, start_Position, transform.localPosition.z);
        }
    }

    private void Update()
    {   
        if(!isPressed) {
            return;
        }

        if(isDown) {
            // The check comes before the step, so it can overshoot: start 10, distance 5 and 2 per
            // frame give 12, 14, 16.
            if(transform.localPosition.y < (start_Position + this.distance)) {
                transform.localPosition += speed * Time.deltaTime * Vector3.up;
            }
        }
        else {
            if(transform.localPosition.y > start_Position) {
                transform.localPosition -= speed * Time.deltaTime * Vector3.up;
            }
        }
    }
}
