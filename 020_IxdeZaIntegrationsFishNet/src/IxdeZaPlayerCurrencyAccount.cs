/*
 * Holds a mutable currency balance for an owning entity; Balance reads and writes the internal
 * Value field directly, so the two always show the same number.
 */
using IxdeZa.Core.Content;
using IxdeZa.Core.Kernel;

namespace IxdeZa.Integrations.FishNet
{
    public sealed class IxdeZaPlayerCurrencyAccount
    {
        internal long Value;

        public IxdeZaPlayerCurrencyAccount(EntityId owner, long balance)
        {
            Owner = owner;
            Value = balance;
        }

        public EntityId Owner { get; }
        public long Balance { get => Value; set => Value = value; }
    }
}
