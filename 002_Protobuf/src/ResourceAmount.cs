/*
 * Pairs a resource definition with a count and notifies subscribers with the old and new values
 * whenever Amount is set. It converts to and from the ResourceData save record using the
 * definition's name, and instantiates reward UI prefabs from the definition.
 */
using UnityEngine;
using UnityEngine.UI;
using System;

[Serializable]
public class ResourceAmount
{
    [SerializeField]
    private int amount = 0;
    public int Amount
    {
        set
        {
            // The callback fires on every set, even for an equal value: setting 10 to 10 calls
            // AmountChanged(10, 10).
            int oldValue = amount;
            amount = value;

            if (AmountChanged != null)
                AmountChanged(oldValue, amount);
        }

        get { return amount; }
    }

    public Resource Definition = null;
    public Action<int,int> AmountChanged;
    
    public GameObject CreateRewardItem(Transform parent)
    {
        GameObject rewardObj = UnityEngine.Object.Instantiate(Definition.rewardItem, parent);
        rewardObj.GetComponentInChildren<ResourceIconSprite>().type = Definition;
        rewardObj.GetComponentInChildren<ResourceAmountText>().resource = this;
        return rewardObj;
    }

    public GameObject CreateRaceRewardItem(Transform parent)
    {
        GameObject rewardObj = UnityEngine.Object.Instantiate(Definition.raceRewardItem, parent);
        rewardObj.transform.Find("Icon").GetComponent<Image>().sprite = Definition.icon;
        return rewardObj;
    }

    public static ResourceAmount Create(Resource resource, int amount)
    {
        // Amount is set before any callback can be attached, so no notification fires here.
        return new ResourceAmount { Definition = resource, Amount = amount };
    }

    public ResourceData ToSaveData()
    {
        return new ResourceData { Amount = Amount, Id = Definition.name };
    }

    public static ResourceAmount FromSaveData(ResourceData data)
    {
        return new ResourceAmount { Amount = data.Amount, Definition = GameInfo.Instance.GetResourceDefinition(data.Id) };
    }
}
