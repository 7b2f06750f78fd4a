/*
 * Asset describing one in-app purchase. GetResource returns the item's own resource when its
 * amount is positive, otherwise the offer's resource, and logs an error and returns null when
 * neither holds a positive amount.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Game/IapItems")]
public class IapItem : ScriptableObject
{
    public string iapId;
    public ResourceAmount resource;
    public Offer offer;
    public Sprite icon;
    public string tagLine;

    public ResourceAmount GetResource()
    {
        if (resource != null && resource.Amount > 0)
        {
            return resource;
        }
        else if (offer != null && offer.resource != null && offer.resource.Amount > 0)
        {
            return offer.resource;
        }
        else
        {
            Debug.LogError("Invalid IAP definition: " + name);
            return null;
        }
    }
}
