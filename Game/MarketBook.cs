using System.Text.Json;

namespace Zenmelio.Game;

/// <summary>
/// What the trader is charging, as the game reports it and no sooner than it reports it.
/// 
/// A listing is &quot;selling for N&quot; only as long as the N was on a report - possibly yours, if
/// nobody undercut you, but asserted all the same. What has been seen is kept per item, and
/// <see cref="ItemPrices.RecentLowest"/> is the cheapest of what was seen lately - &quot;on offer&quot; never
/// means &quot;sold&quot;, and it is never assumed to mean it.
/// </summary>
public sealed class MarketBook
{
    private const int KeepPerItem = 40, KeepSales = 200;

    private static readonly JsonDocumentOptions Lenient = new() { AllowTrailingCommas = true };

    private readonly string? _file;
    private State _state = new();

    public MarketBook(string? file)
    {
        _file = file;
        try
        {
            if (file is not null && File.Exists(file))
                _state = JsonSerializer.Deserialize<State>(File.ReadAllText(file)) ?? new();
        }
        catch (Exception) { /* begin again with nothing */ }
    }

    public IReadOnlyCollection<ItemPrices> Items => _state.Items.Values;
    public IReadOnlyList<OwnListing> Listings => _state.Listings;
    public IReadOnlyList<Sale> Sales => _state.Sales;
    public long PendingCoins => _state.PendingCoins;

    public void Consume(GameEvent gameEvent)
    {
        if (gameEvent is not MarketReceived market) return;

        try
        {
            using var document = JsonDocument.Parse(market.Json, Lenient);
            var root = document.RootElement;

            switch (market.Kind)
            {
                // A search shows everybody's listings - each one is a price and its seller.
                case MarketMessage.Search:
                    if (Get(root, "Items") is { ValueKind: JsonValueKind.Array } items)
                        foreach (var found in items.EnumerateArray())
                            if (Get(found, "Listing") is { } listed)
                                Sighting(listed, market.Time, Text(found, "SellerName"));
                    break;
                case MarketMessage.Stall:
                    foreach (var listing in Array(root, "Listings"))
                        Sighting(listing, market.Time, seller: null);
                    break;
                case MarketMessage.Overview:
                    Overview(root);
                    break;
            }
            Save();
        }
        catch (JsonException) { /* a packet that did not parse cannot be trusted for anything */ }
    }

    private void Sighting(JsonElement listing, DateTime time, string? seller)
    {
        var item = Text(listing, "ItemDisplayName") ?? "";
        var price = Long(listing, "UnitPrice");
        if (item.Length == 0 || price is null) return;

        var listingId = Text(listing, "ListingId") ?? "";
        if (!_state.Items.TryGetValue(item, out var prices))
            _state.Items[item] = prices = new() { Item = item };

        // The same listing at the same price seen again shortly after is not a new sighting
        if (prices.Seen.Any(seen => seen.ListingId == listingId && listingId.Length > 0
            && seen.UnitPrice == price && time - seen.Time <= TimeSpan.FromMinutes(10)))
            return;

        prices.Seen.Add(new()
        {
            Time = time,
            UnitPrice = price.Value,
            Quantity = (int)(Long(listing, "AvailableQuantity")
                          ?? Long(Get(listing, "Item"), "Quantity") ?? 1),
            Seller = seller ?? Text(listing, "SellerDisplayName") ?? "",
            ListingId = listingId,
        });
        if (prices.Seen.Count > KeepPerItem)
            prices.Seen.RemoveRange(0, prices.Seen.Count - KeepPerItem);
    }

    private void Overview(JsonElement root)
    {
        if (Long(root, "PendingCoins") is { } pending) _state.PendingCoins = pending;

        if (Get(root, "OwnListings") is { ValueKind: JsonValueKind.Array } ownListings)
            _state.Listings = ownListings.EnumerateArray().Select(listing => new OwnListing(
                Text(listing, "ItemDisplayName") ?? "",
                Long(listing, "UnitPrice") ?? 0,
                (int)(Long(listing, "AvailableQuantity") ?? 0),
                (int)(Long(listing, "SoldQuantity") ?? 0))).ToList();
        if (Get(root, "Transactions") is { ValueKind: JsonValueKind.Array } transactions)
        {
            foreach (var found in transactions.EnumerateArray())
            {
                var id = Text(found, "TransactionId") ?? "";
                if (id.Length > 0 && _state.Sales.Any(known => known.Id == id)) continue;
                _state.Sales.Add(new()
                {
                    Id = id,
                    Time = DateTime.TryParse(Text(found, "CompletedAt"), out var when) ? when.ToLocalTime() : DateTime.Now,
                    Item = Text(found, "ItemDisplayName") ?? "",
                    Quantity = (int)(Long(found, "Quantity") ?? 0),
                    Proceeds = Long(found, "SellerProceeds") ?? 0,
                    Buyer = Text(found, "BuyerDisplayName") ?? "",
                });
            }
            _state.Sales = _state.Sales.OrderByDescending(sale => sale.Time).Take(KeepSales).ToList();
        }
    }

    private static JsonElement? Get(JsonElement? element, string name)
    {
        if (element is not { ValueKind: JsonValueKind.Object } current) return null;
        foreach (var property in current.EnumerateObject())
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase)) return property.Value;
        return null;
    }

    private static IEnumerable<JsonElement> Array(JsonElement root, string wrapper)
    {
        if (root.ValueKind != JsonValueKind.Array)
        {
            if (Get(root, wrapper) is not { ValueKind: JsonValueKind.Array } inner) return [];
            return inner.EnumerateArray();
        }
        return root.EnumerateArray();
    }
    private static string? Text(JsonElement? element, string name) =>
        Get(element, name) is { ValueKind: JsonValueKind.String } found ? found.GetString() : null;
    private static long? Long(JsonElement? element, string name) => Get(element, name) switch
    {
        { ValueKind: JsonValueKind.Number } number when number.TryGetInt64(out var value) => value,
        { ValueKind: JsonValueKind.String } text when long.TryParse(text.GetString(), out var value) => value,
        _ => null,
    };

    private void Save()
    {
        if (_file is null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file + ".tmp", JsonSerializer.Serialize(_state));
            File.Move(_file + ".tmp", _file, overwrite: true);
        }
        catch (Exception) { /* the market only repeats what it already showed - nothing is lost */ }
    }

    /// <summary>Stored as it was seen - every reading below is the caller's, on its own words</summary>
    private sealed class State
    {
        public Dictionary<string, ItemPrices> Items { get; set; } = new();
        public List<OwnListing> Listings { get; set; } = new();
        public List<Sale> Sales { get; set; } = new();
        public long PendingCoins { get; set; }
    }
}

public sealed class ItemPrices
{
    public DateTime LastSeen => Seen.Count == 0 ? default : Seen.Max(price => price.Time);

    /// <summary>What was on offer recently - on offer, not sold for it</summary>
    public long? RecentLowest => Seen.Count == 0 ? null
        : Seen.Where(price => LastSeen - price.Time <= TimeSpan.FromMinutes(10))
              .Min(price => price.UnitPrice);

    /// <summary>What it has ever been on offer for - the shape of the repricing</summary>
    public long? Lowest => Seen.Count == 0 ? null : Seen.Min(price => price.UnitPrice);
    public double? Average => Seen.Count == 0 ? null : Seen.Average(price => (double)price.UnitPrice);

    public string Item { get; set; } = "";
    public List<PriceSeen> Seen { get; set; } = new();
}

public sealed class PriceSeen
{
    public DateTime Time { get; set; }
    public long UnitPrice { get; set; }
    public int Quantity { get; set; }
    public string Seller { get; set; } = "";
    public string ListingId { get; set; } = "";
}

/// <summary>One's own listing, as the listings window reports it</summary>
public sealed record OwnListing(string Item, long UnitPrice, int Available, int Sold);

public sealed class Sale
{
    public DateTime Time { get; set; }
    public int Quantity { get; set; }
    public long Proceeds { get; set; }
    public string Item { get; set; } = "";
    public string Buyer { get; set; } = "";
    public string Id { get; set; } = "";
}
