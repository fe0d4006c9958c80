/// <summary>
/// Anything that takes integer damage.
/// </summary>
public interface IDamageable
{
    void TakeDamage(int amount);
}
