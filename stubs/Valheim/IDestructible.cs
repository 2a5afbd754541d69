// Stand-in for Valheim's IDestructible (anything a hit can damage: characters, building pieces).
public partial interface IDestructible
{
    void Damage(HitData hit);
}
