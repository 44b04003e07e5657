using HarmonyLib;
using UnityEngine;

namespace BrasaVo.IronCultivator;

// the Iron Cultivator: a copy of the game's Cultivator, made with Iron where that one takes Bronze,
// registered each time the game's item database wakes
[HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
public static class IronCultivatorItem
{
    public const string PrefabName = "BrasaVo_IronCultivator";
    private const string Token = "item_brasavo_ironcultivator";

    private static void Postfix(ObjectDB __instance)
    {
        var cultivator = __instance.GetItemPrefab("Cultivator");
        var bronze = __instance.GetItemPrefab("Bronze").GetComponent<ItemDrop>();
        var iron = __instance.GetItemPrefab("Iron").GetComponent<ItemDrop>();
        // an inactive holder keeps the copy out of the world
        var holder = new GameObject("BrasaVo_Prefabs");
        holder.SetActive(false);
        var prefab = Object.Instantiate(cultivator, holder.transform);
        prefab.name = PrefabName;
        var item = prefab.GetComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = "$" + Token;
        __instance.m_items.Add(prefab);
        ZNetScene.instance.m_prefabs.Add(prefab);

        var recipe = Object.Instantiate(__instance.m_recipes.Find(r => r.m_item.gameObject == cultivator));
        recipe.name = "Recipe_" + PrefabName;
        recipe.m_item = item;
        foreach (var requirement in recipe.m_resources)
        {
            if (requirement.m_resItem == bronze)
            {
                requirement.m_resItem = iron;
            }
        }
        __instance.m_recipes.Add(recipe);
        Localization.instance.AddWord(Token, "Iron Cultivator");
    }
}
