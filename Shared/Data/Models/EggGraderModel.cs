using Shared.Data.Entities;

namespace Shared.Data.Models;

public class EggGraderModel(EggGrader eggGrader)
{
    /// <summary>
    /// Each track number (from 1) with its lanes: NumLanes split evenly over NumTracks, in order.
    /// For example 2 tracks of 6 lanes give 1 → 1, 2, 3 and 2 → 4, 5, 6. Empty when either count
    /// is missing.
    /// </summary>
    public Dictionary<int, List<int>> TrackLaneMappings
    {
        get
        {
            if (eggGrader.NumTracks is not int tracks || eggGrader.NumLanes is not int lanes || tracks <= 0)
                return [];

            var lanesPerTrack = lanes / tracks;
            return Enumerable.Range(1, tracks)
                .ToDictionary(track => track, track => Enumerable.Range((track - 1) * lanesPerTrack + 1, lanesPerTrack).ToList());
        }
    }
}
