/*
 * Shows a button in one of three states: on and off swap the sprite and hide the disabled overlay,
 * while disabled shows the off sprite with the overlay.
 */
using UnityEngine;
using UnityEngine.UI;

public class GameButton : MonoBehaviour
{
    public Image imageComp;
    public Sprite onSprite;
    public Sprite offSprite;
    public GameObject disabledObj;

    public void TurnOn()
    {
        imageComp.sprite = onSprite;
        disabledObj.SetActive(false);
    }

    public void TurnOff()
    {
        imageComp.sprite = offSprite;
        disabledObj.SetActive(false);

    }

    public void Disabled()
    {
        imageComp.sprite = offSprite;
        disabledObj.SetActive(true);
    }
}
