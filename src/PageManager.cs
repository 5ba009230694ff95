/*
 * Keeps every Page found under pagesObj, initialises each one once, then opens PageMain. Each
 * frame it updates only the pages whose isOpen is set, so several pages can be open at the same
 * time. Pages are addressed either by object or by pageName, and a name lookup that finds nothing
 * is silently ignored. GetObjUnderMouse reports the UI element under the cursor.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

public class PageManager : MonoBehaviour
{
	public static PageManager instance;

	public GameObject pagesObj;
	[System.NonSerialized] public List<Page> pages;

	public void Awake()
	{
		instance = this;
	}

	public void OnInit()
	{
		pages = new List<Page>();
		// Only pages active in the hierarchy at this moment are found, because includeInactive is
		// not passed.
		Page[] pageArray = pagesObj.GetComponentsInChildren<Page>();
		for (int i = 0; i < pageArray.Length; i++)
		{
			pages.Add(pageArray[i]);
		}

		for (int i = 0; i < pages.Count; i++)
		{
			pages[i].OnInit();
		}

		OpenPage("PageMain");
	}

	public void OnQuit()
	{
		for (int i = 0; i < pages.Count; i++)
		{
			pages[i].OnQuit();
		}

		pages.Clear();
		pages = null;
	}

	public void OnUpdate()
	{
		for (int i = 0; i < pages.Count; i++)
		{
			if (pages[i].isOpen)
			{
				pages[i].OnUpdate();
			}
		}
	}

	public void OpenPage(Page p)
	{
        p.OnOpen();
    }

	public void OpenPage(string pageName)
	{
		Page page = GetPageByName(pageName);
		if (page != null)
			OpenPage(page);
	}

    public void ClosePage(Page p)
    {
        p.OnClose();
    }

    public void ClosePage(string pageName)
    {
        Page page = GetPageByName(pageName);
        if (page != null)
            ClosePage(page);
    }

	public void CloseAll()
    {
		for (int i = 0; i < pages.Count; ++i)
        {
			if (pages[i].isOpen)
            {
				ClosePage(pages[i]);
            }
        }
    }

	public void ReturnToPageMain()
    {
        CloseAll();
        OpenPage("PageMain");
    }

	public Page GetPageByName(string pageName)
	{
		for (int i = 0; i < pages.Count; i++)
		{
			// If two pages share a name, the first one found wins.
			if (pages[i].pageName == pageName)
				return pages[i];
		}

		return null;
	}

	public GameObject GetObjUnderMouse()
	{
		PointerEventData pointerData = new PointerEventData(EventSystem.current)
		{
			position = Input.mousePosition
		};

		List<RaycastResult> results = new List<RaycastResult>();
		EventSystem.current.RaycastAll(pointerData, results);

		// RaycastAll sorts its hits, so the first entry is the topmost UI element; the method
		// returns null when nothing is hit.
		if (results.Count > 0)
		{
			return results[0].gameObject;
		}

		return null;
	}
}
