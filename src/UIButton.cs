/*
 * Button that its page polls every frame through OnUpdate. A left mouse press on the object that
 * PageManager reports under the cursor, or on any of its children, sets isClicked and notifies the
 * page.
 */
using System;
using UnityEngine;

public class UIButton : MonoBehaviour
{
    [NonSerialized]
    public Page page;

    public string buttonName;

    [NonSerialized]
    public bool isActive;

    [NonSerialized]
    public bool isClicked;

    public void OnInit(Page page)
    {
        this.page = page;
        SetActive(true);
    }

    public void OnQuit()
    {
        isClicked = false;
        SetActive(false);
    }

    public void OnPageOpen()
    {
        isClicked = false;
    }

    public void OnPageClose()
    {
        isClicked = false;
    }

    public void OnUpdate()
    {
        // The flag is cleared at the start of the next update, so isClicked stays true for exactly
        // one OnUpdate after a click.
        if (isClicked)
        {
            isClicked = false;
        }

        if (!isActive)
        {
            return;
        }

        if (Input.GetMouseButtonDown(0))
        {
            var go = PageManager.instance.GetObjUnderMouse();

            if (go != null)
            {
                // IsChildOf lets presses on child graphics of the button count as clicks.
                if (go == gameObject || go.transform.IsChildOf(gameObject.transform))
                {
                    OnClicked();
                }
            }
        }
    }

    public void OnClicked()
    {
        isClicked = true;
        page.OnButtonPressed(this);
    }

    public void SetActive(bool active)
    {
        isActive = active;
        // The flag and the GameObject's active state are always changed together.
        gameObject.SetActive(active);
    }
}
