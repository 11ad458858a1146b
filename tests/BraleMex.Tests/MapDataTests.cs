using System.Linq;
using UnityEngine;
using Xunit;

namespace BraleMex.Tests;

/// <summary>The world map data (World/Map) that WorldGame.Awake loads and every job rests on.</summary>
public class MapDataTests
{
    /// <summary>The map as WorldGame.Awake loads it (a fresh copy each call).</summary>
    public static WorldMap LoadAsAwake() => JsonUtility.FromJson<WorldMap>(Resources.Load<TextAsset>("World/Map").text);

    [Fact]
    public void WorldMap_LoadedAsInAwake_PassesMapValidationWithTheClassicContinents()
    {
        WorldMap map = LoadAsAwake();

        MapValidation.Check(map);
        var model = new WorldModel(map, n => 0);
        model.NewMatch(false, true, 0, 0);
        var continents = model.Continents().Select(c => (c.name, c.total, c.bonus)).OrderBy(c => c.name).ToArray();
        Assert.Equal(new[] { ("Afrika", 6, 3), ("Asya", 12, 7), ("Avrupa", 7, 5), ("Güney Amerika", 4, 2), ("Kuzey Amerika", 9, 5), ("Okyanusya", 4, 2) }, continents);
    }

    [Fact]
    public void WorldMap_QaRegionIds_27Borders22_FortifyRoute27To23Via22_AlaskaKamchatkaAcrossTheSeam()
    {
        WorldMap map = LoadAsAwake();
        var model = new WorldModel(map, n => 0);
        model.NewMatch(false, true, 0, 0);
        // As developer preview 2 sets it up: only 27, 22 and 23 belong to the player in turn.
        foreach (var r in map.regions) model.State.owners[r.id] = 1;
        foreach (int id in new[] { 27, 22, 23 }) model.State.owners[id] = 0;

        Assert.Contains(22, model.Region(27).neighbors);
        Assert.Equal(new[] { 27, 22, 23 }, model.OwnedPath(27, 23));
        Assert.Equal(("Alaska", "Kamçatka"), (model.Region(1).name, model.Region(37).name));
        Assert.Contains(37, model.Region(1).neighbors);
        Assert.True(MapTopology.CrossesSeam(new[] { new Vector2(model.Region(1).cx, model.Region(1).cy), new Vector2(model.Region(37).cx, model.Region(37).cy) }));
    }
}
