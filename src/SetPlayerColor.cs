/*
 * Recolours one material slot of a renderer with a new material copied from that slot, so the
 * shared material asset keeps its colour.
 */
using UnityEngine;

public class SetPlayerColor : MonoBehaviour
{
public Renderer rendererComp;

public int targetMatIndex;

public void SetColor(Color color)
{
    Material[] sharedMaterials = rendererComp.sharedMaterials;

    Material colorMat = new Material(sharedMaterials[targetMatIndex]);

    colorMat.color = color;
    sharedMaterials[targetMatIndex] = colorMat;
    // The edited array has to be assigned back to sharedMaterials for the renderer to use the new
    // material.
    rendererComp.sharedMaterials = sharedMaterials;
}
}
