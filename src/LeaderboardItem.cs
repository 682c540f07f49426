/*
 * Fills one leaderboard row from a Data record and runs its click action at most once until the
 * row is filled again.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LeaderboardItem : MonoBehaviour {

    public Color evenColor;
    public Color oddColor;
    public TextMeshProUGUI nameText;
    public TextMeshProUGUI timeText;
    public Image icon;
    public Image resultIcon;
    public Action OnClick;
    bool canClick = true;
    public void SetData(Data data) {
        canClick = true;
        // Alternates the row colour by rank parity.
        bool even = data.rank % 2 == 0;
        GetComponent<Graphic>().color = even ? evenColor : oddColor;
        OnClick = data.onClick;
        nameText.text = data.rank + ". " + data.player;
        timeText.text = data.score;
        icon.sprite = data.sprite;


        // Keeps the icon 50 units high, with its width taken from the sprite's aspect: a 200 by
        // 100 sprite gives 100 by 50.
        float aspect = data.sprite.rect.width / data.sprite.rect.height;
        icon.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 50f * aspect);
        icon.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 50f);
    }

    public void Click() {
        if (canClick && OnClick != null) {
            canClick = false;
            OnClick();
        }
    }

	public class Data {
        public int rank;
        public string score;
        public string player;

        public Sprite sprite;

        public Action onClick;
    }
}
