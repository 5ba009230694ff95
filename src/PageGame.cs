/*
 * Game screen that spawns one button per player, in the order given by GetPlayerOrderedList, and
 * names each button with that player's id so presses and bitmask visuals can map back to players.
 * Buttons are created on every open and destroyed on every close, so gameButtons is null while the
 * page is closed. During the PlayerInput state it refreshes the buttons and a countdown text each
 * frame. Escape or a ClosePage button leaves the game through ServerLogic unless ServerLogic is
 * busy.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;

public class PageGame : Page
{
	public GameObject buttonsObj;
	public GameObject buttonPrefab;
	public TMP_Text timerText;
	public GameObject gameObj;
	[System.NonSerialized]
	public List<UIButton> gameButtons;

	public override void OnInit()
	{
		base.OnInit();

		gameObj.SetActive(false);
	}

	public override void OnOpen()
	{
		base.OnOpen();

		gameObj.SetActive(true);

		CreateButtons();
		ResetPlayerInput();
		SetVisualsFromMask(0);
	}

	public override void OnClose()
	{
		base.OnClose();

		DestroyButtons();

		gameObj.SetActive(false);
	}

	public void DestroyButtons()
    {
        for (int i = 0; i < gameButtons.Count; i++)
        {
			gameButtons[i].OnQuit();
        }
		gameButtons.Clear();
		gameButtons = null;

		// Unity's Destroy is deferred to the end of the frame, so childCount and the child indices
		// stay stable while this loop runs.
		for (int i = 0; i < buttonsObj.transform.childCount; ++i)
			Destroy(buttonsObj.transform.GetChild(i).gameObject);
	}

	public void CreateButtons()
	{
		gameButtons = new List<UIButton>();

		// Create buttons per client:
		int clientCount = GameManager.instance.playerRefDict.Count;
		List <Player> orderedPlayerList = GameManager.instance.GetPlayerOrderedList();
		for (int i = 0; i < orderedPlayerList.Count; ++i)
		{
			var newObj = GameObject.Instantiate(buttonPrefab);
			newObj.transform.SetParent(buttonsObj.transform);
			newObj.GetComponent<RectTransform>().anchoredPosition = GetButtonPosition(i, clientCount);
			var button = newObj.GetComponent<UIButton>();
			// Passing this page as owner is what routes the button's presses to OnButtonPressed.
			button.OnInit(this);
			button.OnPageOpen();
			// This id string is what OnPlayerButtonPressed and SetVisualsFromMask later parse back
			// to an int.
			button.buttonName = orderedPlayerList[i].id.ToString();
			gameButtons.Add(button);
        }
	}

	public Vector3 GetButtonPosition(int i, int playerCount)
    {
		var rectTransform = buttonsObj.GetComponent<RectTransform>();
		// Splits the container width into equal slots and centres each button in its slot. With a
		// width of 600 and 3 players, each slot is 200 wide, so i=1 lands at x=300, centred
		// vertically.
		float buttonRange = rectTransform.rect.width / playerCount;
		float x = buttonRange / 2 + i * buttonRange;
		float y = rectTransform.rect.height / 2;
		return new Vector3(x, y, 0);
	}

	public void RebuildButtons()
	{
        DestroyButtons();
		CreateButtons();
	}

	public override void OnUpdate()
	{
		// This return also skips base.OnUpdate, so button updates and the Escape check stop once
		// the game is over.
		if (GameManager.instance == null || GameManager.instance.isOver)
			return;

		if (GameManager.instance.gameFlowState == GameFlowState.PlayerInput)
			UpdatePlayerInput();

		base.OnUpdate();
	}

	public void ResetPlayerInput()
	{
		timerText.text = "--";
	}

	public void UpdatePlayerInput()
	{
		for (int i = 0; i < gameButtons.Count; i++)
		{
			gameButtons[i].OnUpdate();
		}
		// The truncated timer plus one gives a whole-number countdown: 2.4 seconds left shows "3",
		// and 0.2 shows "1".
		timerText.text = ((int)GameManager.instance.playerInputTimer + 1).ToString();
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
			return;
		}

		// has to be icon press:
		OnPlayerButtonPressed(button);
	}

	public void SetVisualsFromMask(int bitMask)
    {
		for (int i = 0; i < gameButtons.Count; i++)
		{
            int id = int.Parse(gameButtons[i].buttonName);
            var gameButton = gameButtons[i].GetComponent<GameButton>();
			// A spectator on either side disables the button regardless of the mask.
			if (GameManager.instance.GetPlayerById(id).state == PlayerState.Spectator || GameManager.instance.localPlayer.state == PlayerState.Spectator)
			{
				// Set anything to disabled when local player or remote player is spectator
				gameButton.Disabled();
				continue;
			}

			// Bit number id of the mask drives each button. A mask of 5 (binary 101) turns on
			// players 0 and 2 and turns off the rest.
			if (((bitMask >> id) & 1) == 1)
				gameButton.TurnOn();
            else if (((bitMask >> id) & 1) == 0)
                gameButton.TurnOff();
        }
    }

	public void OnPlayerButtonPressed(UIButton button)
    {
        int iconIndex = int.Parse(button.buttonName);

		// A press counts only when both the local player and the pressed player are in the Game
		// state.
		if (GameManager.instance.localPlayer.state != PlayerState.Game || GameManager.instance.GetPlayerById(iconIndex).state != PlayerState.Game)
			return;

        GameManager.instance.localPlayer.PlayerButtonPressed(iconIndex);
    }

    public void OnCloseButton()
	{
		if (ServerLogic.instance.isBusy)
			return;

		ServerLogic.instance.LeaveGame();
    }
}
