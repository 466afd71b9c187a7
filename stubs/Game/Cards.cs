// Stand-in for the game's cards: CardInfo, the game's own cards (Shockwave among them), the pick
// path (CardChoice -> ApplyCardStats -> CardBarHandler), the draw by rarity over CardChoice.cards
// and the card display that writes a card's texts on TextMeshPro objects under its grid.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

/// <summary>
/// Builds a small card set in GameCards.Build, which CardChoice loads on Awake, then draws from it
/// weighted by rarity. For example, weights 0.4, 1, 0.4 and 0.1 sum to 1.9, and a roll of 1.2
/// passes Shockwave (0.8 left) and stops at Big Bullet (-0.2). SpawnUniqueCard copies the drawn
/// card, links it back through sourceCard, and adds a Canvas, a CardInfoDisplayer text tree and any
/// art. Pick resolves that source card and runs its ApplyCardStats. This records the card, scales
/// gun damage, appends the card's Gun and Block spawn objects, adds respawns, and lists the name on
/// CardBarHandler's bar for that player.
/// </summary>
public class CardInfo : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare }

    public string cardName = "";
    public string cardDestription = "";
    public Rarity rarity;
    public CardInfoStat[] cardStats = new CardInfoStat[0];
    public bool allowMultiple = true;
    public CardInfo sourceCard;
    public GameObject cardArt;
}

[System.Serializable]
public class CardInfoStat
{
    public bool positive;
    public string amount;
    public string stat;
}

public class CardThemeColor
{
    public enum CardThemeColorType { DestructiveRed, FirepowerYellow, DefensiveBlue, TechWhite, EvilPurple, PoisonGreen, NatureBrown, ColdBlue, MagicPink }
}

public enum PickerType { Team, Player }

public class ApplyCardStats : MonoBehaviour
{
    public float damageMultiplier = 1f;
    public int respawns;
    private Player playerToUpgrade;

    /// <summary>The game's offline pick: each player gets the card's stats, then the card bar shows it.</summary>
    public void OFFLINE_Pick(Player[] players)
    {
        CardInfo card = GetComponent<CardInfo>();
        foreach (Player player in players)
        {
            playerToUpgrade = player;
            ApplyStats();
            if (CardBarHandler.instance != null) CardBarHandler.instance.AddCard(player.playerID, card.sourceCard ?? card);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyStats()
    {
        CardInfo card = GetComponent<CardInfo>();
        CharacterData data = playerToUpgrade.data;
        data.currentCards.Add(card.sourceCard ?? card);
        Gun gun = data.weaponHandler.gun;
        gun.damage *= damageMultiplier;
        Gun cardGun = GetComponent<Gun>();
        if (cardGun != null) gun.objectsToSpawn = gun.objectsToSpawn.Concat(cardGun.objectsToSpawn).ToArray();
        Block cardBlock = GetComponent<Block>();
        if (cardBlock != null) data.block.objectsToSpawn.AddRange(cardBlock.objectsToSpawn);
        data.stats.respawns += respawns;
        data.stats.remainingRespawns += respawns;
    }
}

public class CardBarHandler : MonoBehaviour
{
    public static CardBarHandler instance;
    private readonly Dictionary<int, List<string>> bars = new Dictionary<int, List<string>>();

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddCard(int teamId, CardInfo card)
    {
        if (!bars.TryGetValue(teamId, out List<string> bar)) bars[teamId] = bar = new List<string>();
        bar.Add(card.cardName);
    }

    public void ResetCardBards() { bars.Clear(); }

    /// <summary>The card names the bar of a player shows.</summary>
    public IReadOnlyList<string> Shown(int playerId)
    {
        return bars.TryGetValue(playerId, out List<string> bar) ? bar : new List<string>();
    }
}

public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public CardInfo[] cards = new CardInfo[0];
    public bool IsPicking;
    public int pickrID = -1;
    private PickerType pickerType = PickerType.Player;

    private void Awake()
    {
        instance = this;
        cards = GameCards.Build();
    }

    /// <summary>The game's draw: a card from cards, weighted by rarity (common 1, uncommon 0.4, rare 0.1).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject GetRanomCard()
    {
        float total = 0f;
        foreach (CardInfo card in cards) total += Weight(card.rarity);
        float roll = UnityEngine.Random.Range(0f, total);
        CardInfo[] pool = cards;
        for (int i = 0; i < pool.Length; i++)
        {
            roll -= Weight(pool[i].rarity);
            if (roll <= 0f) return pool[i].gameObject;
        }
        return pool.Length > 0 ? pool[pool.Length - 1].gameObject : null;
    }

    private static float Weight(CardInfo.Rarity rarity)
    {
        return rarity == CardInfo.Rarity.Common ? 1f : rarity == CardInfo.Rarity.Uncommon ? 0.4f : 0.1f;
    }

    /// <summary>The pick screen opens for a player (or a team).</summary>
    public void StartPick(int pickerID, PickerType type)
    {
        pickrID = pickerID;
        pickerType = type;
        IsPicking = true;
    }

    public void EndPick()
    {
        IsPicking = false;
        pickrID = -1;
    }

    /// <summary>Draws a card and shows it: a copy of the card with its texts and art.</summary>
    public GameObject SpawnUniqueCard(Vector3 position, Quaternion rotation)
    {
        GameObject drawn = GetRanomCard();
        if (drawn == null) return null;
        CardInfo source = drawn.GetComponent<CardInfo>();
        GameObject shown = Instantiate(drawn, position, rotation);
        shown.name = source.cardName;
        shown.AddComponent<Canvas>();
        shown.GetComponent<CardInfo>().sourceCard = source;
        GameObject baseObject = new GameObject("Card base", typeof(RectTransform), typeof(CardInfoDisplayer));
        baseObject.transform.SetParent(shown.transform, false);
        baseObject.GetComponent<CardInfoDisplayer>().DrawCard(source.cardStats, source.cardName, source.cardDestription);
        if (source.cardArt != null)
        {
            GameObject art = Instantiate(source.cardArt, shown.transform);
            art.name = "Card art";
            art.transform.localPosition = Vector3.zero;
        }
        return shown;
    }

    /// <summary>The pick of a shown card: the game applies the card to the picking player.</summary>
    public void Pick(CardInfo card, Player player)
    {
        CardInfo source = card.sourceCard ?? card;
        source.GetComponent<ApplyCardStats>().OFFLINE_Pick(new[] { player });
    }
}

public class CardInfoDisplayer : MonoBehaviour
{
    public GameObject grid;
    public TextMeshProUGUI effectText;
    public TextMeshProUGUI nameText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrawCard(CardInfoStat[] stats, string cardName, string description = "", bool charge = false)
    {
        nameText = Text(gameObject, "Title", cardName.ToUpperInvariant());
        grid = new GameObject("Grid", typeof(RectTransform));
        grid.transform.SetParent(transform, false);
        effectText = Text(grid, "Effect", description);
        foreach (CardInfoStat stat in stats ?? new CardInfoStat[0])
        {
            GameObject row = new GameObject("Stat", typeof(RectTransform));
            row.transform.SetParent(grid.transform, false);
            Text(row, "Amount", stat.amount).color = stat.positive ? new Color(0.3f, 1f, 0.3f) : new Color(1f, 0.3f, 0.3f);
            Text(row, "Stat", stat.stat);
        }
    }

    private static TextMeshProUGUI Text(GameObject parent, string name, string text)
    {
        GameObject o = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        o.transform.SetParent(parent.transform, false);
        TextMeshProUGUI t = o.GetComponent<TextMeshProUGUI>();
        t.text = text;
        return t;
    }
}

/// <summary>A few of the game's own cards, as CardChoice holds them.</summary>
public static class GameCards
{
    public static CardInfo[] Build()
    {
        List<CardInfo> cards = new List<CardInfo>();

        CardInfo shockwave = Card("Shockwave", "Blocking sends out a shockwave that pushes enemies away.", CardInfo.Rarity.Uncommon);
        // The prefab is active, as a prefab asset is, but kept under an inactive holder so that it
        // does not explode where it lies; its copies are active and explode when they start.
        GameObject assets = new GameObject("Shockwave assets");
        assets.SetActive(false);
        assets.transform.SetParent(shockwave.transform, false);
        GameObject wave = new GameObject("A_Shockwave");
        wave.transform.SetParent(assets.transform, false);
        wave.AddComponent<Explosion>();
        wave.AddComponent<SpawnedAttack>();
        shockwave.gameObject.AddComponent<Block>().objectsToSpawn.Add(wave);
        cards.Add(shockwave);

        CardInfo big = Card("Big Bullet", "Bullets hit harder.", CardInfo.Rarity.Common);
        big.GetComponent<ApplyCardStats>().damageMultiplier = 1.5f;
        cards.Add(big);

        CardInfo poison = Card("Poison", "Bullets poison the players they hit.", CardInfo.Rarity.Uncommon);
        GameObject poisonObject = new GameObject("A_Poison", typeof(RayHitPoison));
        poisonObject.SetActive(false);
        poisonObject.transform.SetParent(poison.transform, false);
        poison.gameObject.AddComponent<Gun>().objectsToSpawn = new[] { new ObjectsToSpawn { AddToProjectile = poisonObject } };
        cards.Add(poison);

        CardInfo phoenix = Card("Phoenix", "Come back to life once.", CardInfo.Rarity.Rare);
        phoenix.GetComponent<ApplyCardStats>().respawns = 1;
        cards.Add(phoenix);

        return cards.ToArray();
    }

    private static CardInfo Card(string title, string description, CardInfo.Rarity rarity)
    {
        GameObject go = new GameObject(title);
        CardInfo card = go.AddComponent<CardInfo>();
        card.cardName = title;
        card.cardDestription = description;
        card.rarity = rarity;
        card.sourceCard = card;
        go.AddComponent<ApplyCardStats>();
        return card;
    }
}
