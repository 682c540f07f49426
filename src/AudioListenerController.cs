/*
 * Each frame after movement, keeps this object above the camera's target, raised by 40% of the
 * camera offset's height, and facing straight down.
 */
using UnityEngine;

public class AudioListenerController : MonoBehaviour
{
    void Start()
    {
        
    }
    void LateUpdate()
    {
        if (CameraController.Instance != null && CameraController.Instance.target != null)
        {
            transform.position = CameraController.Instance.target.position + new Vector3(0, CameraController.Instance.offset.y * 0.4f, 0);
            Vector3 forward = CameraController.Instance.transform.forward;
            forward.y = 0;
            forward.Normalize();
            // Forward points downward while up follows the camera's level heading.
            transform.rotation = Quaternion.LookRotation(-Vector3.up, forward);
        }
    }
}
