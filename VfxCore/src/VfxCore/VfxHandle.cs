/*
 * Refers to one pooled effect by pool id, slot index and generation; generation 0, as in None,
 * marks an empty handle.
 */
namespace VfxCore
{
    public readonly struct VfxHandle
    {
        public static readonly VfxHandle None = default(VfxHandle);

        public readonly int Pool;
        public readonly int Index;
        public readonly int Generation;

        public VfxHandle(int pool, int index, int generation)
        {
            Pool = pool; Index = index; Generation = generation;
        }

        public bool IsValid => Generation > 0;
    }
}
