namespace ZendeRio
{
    /// <summary>ParamDef.Kind's values, named for the rules that read a parameter's raw bytes.</summary>
    public static class ParamKind
    {
        public const int Raw = ParamDef.KIND_INT;
        public const int Float = ParamDef.KIND_FLOAT32;
    }
}
