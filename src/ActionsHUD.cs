/*
 * Keeps the HUD queue of upcoming actions. ActionManager gathers the possible actions from its
 * child components and at game start fills a list of crtActionNr randomly chosen entries. Entry 0
 * is shown enlarged in its own container as the current action, the rest in a row. PushActions
 * drops the head, appends a new random entry and lays the queue out again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One queued entry: the action type and the UI image object that shows it.
/// </summary>
public class CrtAction
{
    public ActionType type;
    public GameObject obj;

    public CrtAction() {}

    /// <summary>
    /// Copies only the type; obj stays null.
    /// </summary>
    public CrtAction(Action action)
    {
        type = action.type;
    }
}

public class ActionManager : MonoBehaviour
{
    public static ActionManager instance;
    [NonSerialized]
    public bool started;
    public GameObject actionObjPrefab;
    [NonSerialized]
    public GameObject crtActionObjContainer;
    [NonSerialized]
    public GameObject actionObjContainer;
    [NonSerialized]
    public List<Action> actionsInfo;
    public int crtActionNr;
    [NonSerialized]
    public List<CrtAction> crtActionList;

    public void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// Resets started and rebuilds the action pool, so it must run before OnStartGame;
    /// GetActionByType later returns the first child with a given type.
    /// </summary>
    public void OnInit()
    {
        started = false;
        actionsInfo = new();
        Action[] allActions = GetComponentsInChildren<Action>();
        for (int i = 0; i < allActions.Length; i++)
        {
            actionsInfo.Add(allActions[i]);
        }
        actionObjContainer = SceneReferences.instance.actionObjContainer;
        crtActionObjContainer = SceneReferences.instance.crtActionObjContainer;
    }
    public void OnDespawn()
    {
        actionsInfo.Clear();
        actionsInfo = null;
        // crtActionList exists only after OnStartGame, so without a started game there is nothing
        // to destroy.
        if (!started)
        {
            return;
        }
        for (int i = 0; i < crtActionList.Count; i++)
        {
            Destroy(crtActionList[i].obj);
        }
        crtActionList.Clear();
        crtActionList = null;
    }

    public void OnStartGame(CreateGameData data)
    {
        started = true;
        crtActionList = new();
        for (int i = 0; i < crtActionNr; i++)
        {
            CreateNewCrtAction();
        }
        RearangeActions();
    }

    public Action GetCrtAction()
    {
        return GetActionByType(crtActionList[0].type);
    }

    public void PushActions()
    {
        Destroy(crtActionList[0].obj);
        crtActionList.RemoveAt(0);
        CreateNewCrtAction();
        RearangeActions();
    }

    public CrtAction CreateNewCrtAction()
    {
        CrtAction newAction = new();
        newAction.type = GetNewActionType();
        // Placed at the origin of the row container; its real slot is set by RearangeActions,
        // which both callers run afterwards.
        newAction.obj = Instantiate(actionObjPrefab);
        newAction.obj.transform.SetParent(actionObjContainer.transform);
        newAction.obj.GetComponent<RectTransform>().anchoredPosition = Vector2.zero;
        Action action = GetActionByType(newAction.type);
        newAction.obj.GetComponent<Image>().sprite = action.actionSprite;

        crtActionList.Add(newAction);
        return newAction;
    }

    public ActionType GetNewActionType()
    {
        return actionsInfo[GameManager.instance.gameRng.Next(0, actionsInfo.Count)].type;
    }

    public Action GetActionByType(ActionType type)
    {
        for (int i = 0; i < actionsInfo.Count; i++)
        {
            if (actionsInfo[i].type == type)
            {
                return actionsInfo[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Must run only when the head has changed: SetCrtActionObj multiplies the head's scale by 1.5
    /// on each call, so a repeat call would enlarge it again.
    /// </summary>
    public void RearangeActions()
    {
        SetCrtActionObj(crtActionList[0]);
        for (int i = 1; i < crtActionNr; i++)
        {
            crtActionList[i].obj.transform.SetParent(actionObjContainer.transform);
            crtActionList[i].obj.GetComponent<RectTransform>().anchoredPosition = GetActionObjPos(i - 1);
        }
    }

    public void SetCrtActionObj(CrtAction a)
    {
        a.obj.transform.SetParent(crtActionObjContainer.transform);
        a.obj.GetComponent<RectTransform>().anchoredPosition = Vector2.left * 
            crtActionObjContainer.GetComponent<RectTransform>().rect.width / 2;
        Vector3 oldScale = a.obj.GetComponent<RectTransform>().localScale;
        a.obj.GetComponent<RectTransform>().localScale = new Vector3(oldScale.x * 1.5f, oldScale.y * 1.5f, oldScale.z * 1);
    }

    public Vector2 GetActionObjPos(int index)
    {
        // Splits the row into crtActionNr - 1 slots and returns slot centers going left. With
        // width 300 and crtActionNr 4, each slot is 100 wide and indices 0, 1, 2 give x = -50,
        // -150, -250.
        float contWidth = actionObjContainer.GetComponent<RectTransform>().rect.width / (crtActionNr - 1);
        return new Vector2(- contWidth / 2 - contWidth * index, 0);
    }
}
