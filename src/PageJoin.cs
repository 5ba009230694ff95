/*
 * Room-joining dialog that clears the room id field on open. On JoinRoom it starts a client
 * connection with the typed id, then replaces both this page and the main page with the
 * connection-loading page. Escape or ClosePage only closes this dialog.
 */
using UnityEngine;
using TMPro;
using Fusion;

public class PageJoin : Page
{
	public TMP_InputField roomIdInput;

	public override void OnOpen()
	{
		base.OnOpen();
		roomIdInput.text = "";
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

        if (button.buttonName == "JoinRoom")
        {
            OnJoinRoom();
        }
    }

    public void OnCloseButton()
	{
		PageManager.instance.ClosePage(this);
	}

	public void OnJoinRoom()
	{
		// While ServerLogic is busy the press is ignored and the open pages stay as they are.
		if (ServerLogic.instance.isBusy)
			return;

        ServerLogic.instance.JoinGame(roomIdInput.text, GameMode.Client);
        PageManager.instance.ClosePage(this);
        PageManager.instance.ClosePage("PageMain");
		PageManager.instance.OpenPage("PageLoadConnection");
	}
}
