// Stand-in for Unity.Burst.BurstCompiler: there is no Burst compiler here, so it reports Burst off
// and "compiles" a function pointer by handing back the managed delegate itself.
namespace Unity.Burst
{
    public static partial class BurstCompiler
    {
        public static bool IsEnabled => false;

        public static FunctionPointer<T> CompileFunctionPointer<T>(T delegateMethod) where T : class
        {
            return new FunctionPointer<T>(delegateMethod);
        }
    }
}
