/*
 * Waiting screen shown while a connection is being set up. All its buttons are hidden on open.
 * Each frame it reveals Abort once LogAbort has been called, or Continue once ServerLogic is no
 * longer busy. Continue leads to the lobby and Abort back to the main page.
 */
using UnityEngine;

public class PageLoadConnection : Page
{
	public bool mustAbort;

	public override void OnInit()
	{
		base.OnInit();

		mustAbort = false;
	}

	public override void OnOpen()
	{
		base.OnOpen();

		for (int i = 0; i < buttons.Count; i++)
		{
			buttons[i].SetActive(false);
		}
	}

	public override void OnClose()
	{
		base.OnClose();

		// Clearing the flag keeps an earlier abort from showing Abort on the next visit.
		mustAbort = false;
	}

	public override void OnUpdate()
	{
		base.OnUpdate();

		if (mustAbort)
		{
			GetButtonByName("Abort").SetActive(true);
			return;
		}
		
		// Once the first collected button is active, this branch stops calling SetActive every
		// frame.
		if (!ServerLogic.instance.isBusy && !buttons[0].isActive)
		{
			GetButtonByName("Continue").SetActive(true);
			return;
		}
	}

	public void LogAbort()
	{
		mustAbort = true;
	}

	public override void OnButtonPressed(UIButton button)
	{
		if (button.buttonName == "Continue")
		{
			OnContinue();
		}

		if (button.buttonName == "Abort")
		{
			OnAbort();
		}
	}

    public void OnAbort()
    {
        PageManager.instance.ClosePage(this);
        PageManager.instance.OpenPage("PageMain");
    }

    public void OnContinue()
	{
		PageManager.instance.ClosePage(this);
		PageManager.instance.OpenPage("PageLobby");
	}
}
