namespace ODB
{
    public enum TipusVariableOptimitzar{
        /// <summary>
        /// CadenaCaracters is zero, so it is the default value.
        /// </summary>
        CadenaCaracters = 0, //Referent a cadenas de caracteres (string)
        Numeric = 1
    }
}
