// Stand-in for Unity.Burst.FunctionPointer<T>: holds the managed delegate that BurstCompiler hands back.
namespace Unity.Burst
{
    public partial struct FunctionPointer<T> where T : class
    {
        readonly T _invoke;

        public FunctionPointer(T invoke) { _invoke = invoke; }

        public T Invoke => _invoke;
        public bool IsCreated => _invoke != null;
    }
}
