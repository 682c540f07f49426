/*
 * Copies the camera image to the output through mat when it is set, in edit mode too.
 */
using UnityEngine;

[ExecuteInEditMode]
public class ImageEffectTest : MonoBehaviour {

    public Material mat;

    void OnRenderImage(RenderTexture src, RenderTexture dest) {
        if (mat != null) {
            Graphics.Blit(src, dest, mat);
        } else {
            Graphics.Blit(src, dest);
        }
    }
}
