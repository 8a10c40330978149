/*
 * Holds five integer growth rates, one per stat, set through the primary constructor.
 */
using UnityEngine;

namespace UmamusumeSemiBots;

public struct UmaGrowthRates(int spd, int sta, int pow, int gut, int wit)
{
    public int Speed = spd;
    public int Stamina = sta;
    public int Power = pow;
    public int Guts = gut;
    public int Wit = wit;
}
