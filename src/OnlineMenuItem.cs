/*
 * Each frame, makes the attached button clickable only when every service its flags require is up
 * (Photon connected, backend logged in), and shows the connecting indicator while it is not.
 */
using UnityEngine;
using UnityEngine.UI;
 
public class OnlineMenuItem : MonoBehaviour {
    public GameObject connectingIndicator;
    private Button button;

    public bool RequirePhoton = true;
    public bool RequireBackend = true;

    void Awake() {
        button = GetComponent<Button>();
    }

    void Update() {
        bool shouldEnable = true;
        if ((RequirePhoton && !PhotonNetwork.connected) || (RequireBackend && !Backend.HasLoggedIn)) {
            shouldEnable = false;
        }

        // Both the button and the indicator are optional; a missing one is skipped.
        if (button != null) {
            button.interactable = shouldEnable;
        }

        if (connectingIndicator != null) {
            connectingIndicator.SetActive(!shouldEnable);
        }
    }
}
