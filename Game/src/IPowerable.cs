/*
 * Reports Powerable, and applies or reverses an AttackModifier power-up by value.
 */
namespace Game
{
    interface IPowerable
    {
        bool Powerable { get; }

        void PowerUp(AttackModifier type, float powerUpValue);

        void PowerDown(AttackModifier type, float powerUpValue);
    }
}
