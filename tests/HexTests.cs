/*
 * Checks hex distance, neighbours, ranges and use as dictionary keys, and that the random helpers
 * only pick or reorder the given items.
 */
using System.Collections.Generic;
using System.Linq;
using drifter;
using Xunit;

public class HexTests
{
	[Fact]
	public void HexesMeasureStepsAndAreKeyedByCoordinates ()
	{
		var centre = Hex.H(5, -2);
		// Offsets of 2, -3 and 1 give a distance of 3, the largest of them.
		Assert.Equal(3, centre.DistanceTo(Hex.H(7, -5)));
		Assert.Equal(4, Hex.H(-2, 0).DistanceTo(Hex.H(2, 0)));
		Assert.Equal(6, centre.Neighbors().Distinct().Count());
		Assert.All(centre.Neighbors(), n => Assert.Equal(1, centre.DistanceTo(n)));
		// Ranges 0, 1 and 2 hold 1, 1+6 and 1+6+12 hexes.
		Assert.Equal(new[] { 1, 7, 19 }, new[] { 0, 1, 2 }.Select(n => centre.InRangeOf(n).Count));
		Assert.All(centre.InRangeOf(2), h => Assert.True(centre.DistanceTo(h) <= 2));

		var map = new Dictionary<Hex, int> { [Hex.H(1, 2)] = 7 };
		Assert.Equal(7, map[Hex.H(1, 2)]);
		Assert.False(map.ContainsKey(Hex.H(2, 1)));
	}

	[Fact]
	public void RandomHelpersKeepToTheirItems ()
	{
		var items = new List<int> { 1, 2, 3, 4 };
		// Every item, the last one too, gets picked, and nothing else.
		Assert.Equal(items, Enumerable.Range(0, 300).Select(_ => items.RandItem()).Distinct().OrderBy(i => i));
		var shuffled = items.ToList();
		shuffled.Shuffle();
		Assert.Equal(items, shuffled.OrderBy(i => i));
	}
}
