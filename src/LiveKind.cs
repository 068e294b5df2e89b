namespace ZendeRio
{
    /// <summary>ParamDef.Kind's values, as the pull note names a live parameter's encoding.</summary>
    public static class LiveKind
    {
        public const int Unsigned = ParamDef.KIND_INT;
        public const int Float = ParamDef.KIND_FLOAT32;
    }
}
