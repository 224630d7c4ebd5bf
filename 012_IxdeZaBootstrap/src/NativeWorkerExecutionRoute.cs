namespace IxdeZa.Bootstrap
{
    /// <summary>Which execution path a native worker process was launched for.</summary>
    public enum NativeWorkerExecutionRoute
    {
        ProductionGreedy,
        TemplateV2,
        TemplateV2DecodedReceipt
    }
}
