/*
 * Shows the chest model for a race reward and animates it. While idle the chest sways every frame.
 * Once opened, the sway stops, the chest eases back to rest, and its open animation plays. Callers
 * pick the model with ShowChest before OpenChest, and ShowChest hides every model first, so only
 * one base and lid pair is active.
 */
using System.Collections.Generic;
using UnityEngine;
using VallaNex;
using static VallaNex.Easing;

public class ChestController : MonoBehaviour {
    public Transform chestRoot;
    public GameObject ribbonRoot;
    public GameObject noPrice;
    public GameObject chestAnimation;

    public int currentChest = 0;
    /// <summary>
    /// Indexed by the ChestType value, so entries must be ordered bronze, silver, gold;
    /// boostedChests follows the same order.
    /// </summary>
    public List<ChestMesh> chests = new List<ChestMesh>();
    public List<ChestMesh> boostedChests = new List<ChestMesh>();

    private bool rotate = true;

    void Update() {

        if (rotate) {
            // Phase-shifted sines give a yaw swing of up to 45 degrees, with small pitch and roll
            // wobbles of 3 and 2 degrees.
            Vector3 rot = new Vector3(Mathf.Sin(Time.time + 0.3f) * 3.0f, Mathf.Sin(Time.time) * 45.0f, Mathf.Sin(Time.time + 0.6f) * 2.0f);
            chestRoot.localRotation = Quaternion.Euler(rot);
        } else {
            // Closes a share of the remaining angle each frame (at 60 fps, 8/60 or about 13
            // percent), so the chest settles smoothly at identity.
            chestRoot.localRotation = Quaternion.Slerp(chestRoot.localRotation, Quaternion.identity, Time.deltaTime * 8.0f);
        }
    }

    public void OpenChest() {
        rotate = false;
        // Layer -1 with normalized time 0 restarts the animation from its first frame even if it
        // already played.
        chestAnimation.GetComponent<Animator>().Play("chestOpenAnimation", -1, 0);
    }

    public void DisableAll() {
        for(int i=0; i < chests.Count; i++) {
            chests[i].chestBase.SetActive(false);
            chests[i].chestLid.SetActive(false);
        }

        for(int i=0; i < boostedChests.Count; i++) {
            boostedChests[i].chestBase.SetActive(false);
            boostedChests[i].chestLid.SetActive(false);
        }

        ribbonRoot.SetActive(false);
        noPrice.SetActive(false);
    }

    public void ShowChest(ChestType chest, bool boosted) {
        currentChest = (int)chest;
        DisableAll();
        // NOTHING, or a negative value, shows the no-reward object instead of any chest.
        if((int)chest < 0 || chest == ChestType.NOTHING) {
            noPrice.SetActive(true);
        }else{
            ribbonRoot.SetActive(true);
            if(boosted) {
                boostedChests[(int)chest].chestBase.SetActive(true);
                boostedChests[(int)chest].chestLid.SetActive(true);
            } else {
                chests[(int)chest].chestBase.SetActive(true);
                chests[(int)chest].chestLid.SetActive(true);
            }
        }
    }

    public enum ChestType {
        BRONZE,
        SILVER,
        GOLD,
        NOTHING
    }

    [System.Serializable]
    public class ChestMesh {
        public GameObject chestLid;
        public GameObject chestBase;
    }
}
