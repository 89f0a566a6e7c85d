/*
 * Enumerations for weapon actor classes and countermeasure kinds; Unknown is zero in each.
 */
namespace KerbTac.Core {
    public enum BdaActorClass { Unknown, Missile, Bomb, Rocket, Gun, DefenseLaser, Slw }

    public enum BdaCountermeasureKind {
        Unknown,
        Chaff,
        Flare,
        Smoke,
        Decoy,
        Bubble,
    }
}
