/*
 * Main menu. Quit hands off to AppManager. CreateRoom starts hosting a freshly generated room id
 * and moves to the connection-loading page. JoinRoom opens the join dialog without closing this
 * page.
 */
using UnityEngine;
using Fusion;

public class PageMain : Page
{
	public override void OnButtonPressed(UIButton button)
	{
		if (button.buttonName == "Quit")
		{
			OnQuitButton();
			return;
		}

		if (button.buttonName == "CreateRoom")
		{
			OnCreateRoom();
			return;
		}

		if (button.buttonName == "JoinRoom")
		{
			OnJoinRoom();
			return;
		}
    }

	public void OnQuitButton()
	{
		AppManager.instance.LogQuit();
	}

	public void OnCreateRoom()
	{
		// Ignored while ServerLogic is busy, so no second connection is started.
		if (ServerLogic.instance.isBusy)
			return;

		ServerLogic.instance.JoinGame(ServerLogic.instance.GenerateNewRoomId(), GameMode.Host);
		PageManager.instance.ClosePage(this);
		PageManager.instance.OpenPage("PageLoadConnection");
	}

	public void OnJoinRoom()
    {
		PageManager.instance.OpenPage("PageJoin");
	}
}
