/*
 * Attaches a Resource reference to a game object and adds no behaviour.
 */
using UnityEngine;

public class ResourceIconSprite : MonoBehaviour
{
    public Resource type;
}
