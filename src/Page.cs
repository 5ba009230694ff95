/*
 * Base class for a UI screen that owns the UIButtons beneath it and forwards lifecycle calls to
 * them. Subclasses override CheckKeyPress and OnButtonPressed to react to input. isOpen mirrors
 * the GameObject's active state through SetActive.
 */
using System.Collections.Generic;
using UnityEngine;

public class Page : MonoBehaviour
{
	public string pageName;

	[System.NonSerialized] public bool isOpen;
	[System.NonSerialized] public List<UIButton> buttons;

	public virtual void OnInit()
	{
		buttons = new List<UIButton>();
		// Without the includeInactive flag, Unity skips buttons on inactive children, so only
		// buttons active at this moment are collected.
		UIButton[] uiButtonArray = gameObject.GetComponentsInChildren<UIButton>();
		for (int i = 0; i < uiButtonArray.Length; i++)
		{
			buttons.Add(uiButtonArray[i]);
		}

		for (int i = 0; i < buttons.Count; i++)
		{
			buttons[i].OnInit(this);
		}

		// Pages start hidden until something calls OnOpen.
		SetActive(false);
	}

	public virtual void OnQuit()
	{
		for (int i = 0; i < buttons.Count; i++)
		{
			buttons[i].OnQuit();
		}

		SetActive(false);
	}

	public void SetActive(bool active)
	{
		isOpen = active;
		gameObject.SetActive(active);
	}

	public virtual void OnOpen()
	{
		// The page is activated before its buttons are told it opened; OnClose notifies the
		// buttons first and then deactivates.
		SetActive(true);

		for (int i = 0; i < buttons.Count; i++)
		{
			buttons[i].OnPageOpen();
		}
	}

	public virtual void OnClose()
	{
		for (int i = 0; i < buttons.Count; i++)
		{
			buttons[i].OnPageClose();
		}

		SetActive(false);
	}

	public virtual void OnUpdate()
	{
		for (int i = 0; i < buttons.Count; i++)
		{
			buttons[i].OnUpdate();
		}

		CheckKeyPress();
	}

	public virtual void CheckKeyPress()
	{

	}

	public virtual void OnButtonPressed(UIButton button)
	{
	}

	public UIButton GetButtonByName(string buttonName)
	{
		for (int i = 0; i < buttons.Count; i++)
		{
			// The first button with a matching name wins, and an unknown name yields null.
			if (buttons[i].buttonName == buttonName)
				return buttons[i];
		}

		return null;
	}
}
