/*
 * Lobby screen showing the room id and a Ready/Unready toggle, with only one of the two visible at
 * a time. Every frame it rechecks whether the local player is alone, meaning at most one entry in
 * playerRefDict. While the player is alone, readyButtonBlocker is shown, and becoming blocked
 * un-readies the local player. Leaving goes through ServerLogic.LeaveGame, and OnStartGame swaps
 * the lobby for the game page.
 */
using UnityEngine;
using TMPro;
using Fusion;

public class PageLobby : Page
{
	public TMP_Text roomIDText;
	public GameObject readyButtonBlocker;
	public GameObject lobbyObj;

	public override void OnInit()
	{
		base.OnInit();

		lobbyObj.SetActive(false);
	}

	public override void OnOpen()
	{
		base.OnOpen();

		lobbyObj.SetActive(true);
		GetButtonByName("Unready").SetActive(false);
        GetButtonByName("Ready").SetActive(true);
		roomIDText.text = ServerLogic.instance.roomId;

		// Without a GameManager the blocker is hidden.
		if (GameManager.instance != null)
			SetReadyButtonActive(GameManager.instance.playerRefDict.Count <= 1);
		else
			SetReadyButtonActive(false);
	}

	public override void OnClose()
	{
		base.OnClose();

		lobbyObj.SetActive(false);
	}

	public override void OnUpdate()
	{
		base.OnUpdate();

		if (GameManager.instance != null)
			SetReadyButtonActive(GameManager.instance.playerRefDict.Count <= 1);
		else
			SetReadyButtonActive(false);
	}

	public override void CheckKeyPress()
	{
		base.CheckKeyPress();

		if (Input.GetKeyDown(KeyCode.Escape))
		{
			OnCloseButton();
			return;
		}
	}

	public override void OnButtonPressed(UIButton button)
	{
		if (button.buttonName == "ClosePage")
		{
			OnCloseButton();
		}

		if (button.buttonName == "Ready")
        {
            OnReady();
        }

        if (button.buttonName == "Unready")
        {
            UnReady();
        }
    }

    public void OnCloseButton()
	{
		if (ServerLogic.instance.isBusy)
			return;

		ServerLogic.instance.LeaveGame();
    }

	public void OnReady()
    {
        // Sends the ready state before swapping which button is visible; UnReady mirrors this
        // order.
        GameManager.instance.localPlayer.OnReadyUpEvent(true);
        GetButtonByName("Ready").SetActive(false);
        GetButtonByName("Unready").SetActive(true);
	}

	public void UnReady()
    {
        GameManager.instance.localPlayer.OnReadyUpEvent(false);
        GetButtonByName("Unready").SetActive(false);
        GetButtonByName("Ready").SetActive(true);
	}

    public void SetReadyButtonActive(bool active)
	{
		// Returning when nothing has changed keeps the per-frame call from resetting the buttons
		// and sending unready events on every frame.
		if (readyButtonBlocker.activeSelf == active)
			return;

		readyButtonBlocker.SetActive(active);
		if (active)
		{
            // The unready event is sent only if the player had actually readied.
            if (GameManager.instance.localPlayer.state == PlayerState.Ready)
                GameManager.instance.localPlayer.OnReadyUpEvent(false);

            GetButtonByName("Unready").SetActive(false);
            GetButtonByName("Ready").SetActive(true);
        }
    }

	public void OnStartGame()
    {
		PageManager.instance.ClosePage(this);
		PageManager.instance.OpenPage("PageGame");
	}
}
