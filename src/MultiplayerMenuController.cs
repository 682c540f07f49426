/*
 * Multiplayer hub: it connects to Photon when enabled, disconnects on back, and sends buttons to
 * matchmaking, custom rooms, the garage or the ranks leaderboard. It keeps the static
 * IsInMultiplayerMenus flag, which MenuStateController reads to decide whether a disconnect
 * returns to this menu.
 */
using UnityEngine;
using SimpleJson;
using UnityEngine.UI;

public class MultiplayerMenuController : BaseMenuController
{
	public CarPreviewController carPreview;
	public LeaderboardController leaderboard;

	/// <summary>
	/// True from enabling until back is pressed or a scene loads.
	/// </summary>
	public static bool IsInMultiplayerMenus { get; private set; }

	/// <summary>
	/// Unity calls this after a scene load, and the flag is cleared for any scene.
	/// </summary>
	private void OnLevelWasLoaded(int level)
	{
		IsInMultiplayerMenus = false;
	}

	public void OnEnable()
	{
		IsInMultiplayerMenus = true;

		PhotonHelper.Instance.ConnectPhoton();

		carPreview.UpdateCar(CarManager.Instance.GetSelectedCar().prefabName,
			CarManager.Instance.GetSelectedCar().GetSelectedSkinIndex());
	}

	public void OnBackButton()
	{
		IsInMultiplayerMenus = false;

		AnimateOut();
		MenuStateController.Instance.PreviousMenu();

		// Navigation is queued first, then the Photon connection is closed if it is open.
		if (PhotonNetwork.connected)
		{
			PhotonNetwork.Disconnect();
		}
	}

	public void OnFindMatchButton()
	{
		AnimateOut();
		MenuStateController.Instance.InvokeMenu(MenuState.MATCHMAKING);
	}

	public void OnProfileButton()
	{
		Debug.Log("not implemented yet!");
	}

	public void OnGarageButton()
	{
		AnimateOut();
		MenuStateController.Instance.InvokeMenu(MenuState.GARAGE);
	}

	public void OnCustomButton()
	{
		AnimateOut();
		MenuStateController.Instance.InvokeMenu(MenuState.JOIN_CREATE);
	}

	public void OnLeaderboardsButton()
	{
		AnimateOut();
		// Set before the menu change, so the leaderboard's OnEnable, run after the delay, builds
		// the ranks view.
		leaderboard.ShowRanks = true;
		MenuStateController.Instance.InvokeMenu(MenuState.LEADERBOARDS);
	}
}
