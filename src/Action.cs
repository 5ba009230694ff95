/*
 * Base for a timed action: start hook, per-frame update that returns true once finished, then end
 * hook.
 */
using UnityEngine;

public class Action : MonoBehaviour
{
    public ActionType type;
    public Sprite actionSprite;

    public virtual void OnStartSimulation() {}

    public virtual void OnEndSimulation() {}

    // Return true when done
    public virtual bool OnUpdateSimulation()
    {
        return true;
    }
}
