/*
 * Header buttons that open the shop or the profile through MenuStateController. Both currency
 * buttons open the shop. CanOpen refuses while a menu change is pending or that menu is already
 * current.
 */
using UnityEngine;

public class MenuHeaderController : MonoBehaviour
{
	public ProfileData profileMenu;

	public void OnSoftCurrency()
	{
		if (MenuStateController.Instance.CanOpen(MenuState.SHOP))
		{
			MenuStateController.Instance.CloseCurrent();
			MenuStateController.Instance.InvokeMenu(MenuState.SHOP);
		}
	}

	public void OnHardCurrency()
	{
		if (MenuStateController.Instance.CanOpen(MenuState.SHOP))
		{
			MenuStateController.Instance.CloseCurrent();
			MenuStateController.Instance.InvokeMenu(MenuState.SHOP);
		}
	}

	public void OnProfile()
	{
		if (MenuStateController.Instance.CanOpen(MenuState.PROFILE))
		{
			MenuStateController.Instance.CloseCurrent();
			MenuStateController.Instance.InvokeMenu(MenuState.PROFILE);
		}
		else if(!profileMenu.IsMyProfile)
		{
			// The profile menu is already current but showing someone else's profile, so the shown
			// profile is cleared and the open menu is refreshed.
			ProfileData.ProfileToShow = null;
			profileMenu.UpdateInfo();
		}
	}
}
