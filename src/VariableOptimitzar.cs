/*
 * Describes one column mapping between the source and destination tables, with its SQL kind and a
 * run-time value held as text. Only the two names and the kind are serialized as XML attributes.
 */
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace ODB
{
    public class VariableOptimitzar
    {
        [XmlAttribute]
        public string NomOriginal { get; set; }
        [XmlAttribute]
        public string NomDefinitiva { get; set; }
        [XmlIgnore]
        public string Valor { get; set; }
        [XmlAttribute]
        public TipusVariableOptimitzar Tipus { get; set; }

        private ReadOnlyCollection<string> TIPUS_NUMERICS { get; } = new ReadOnlyCollection<string>(new[] { "TINYINT", "SMALLINT", "INT", "BIGINT", "DECIMAL", "NUMERIC", "FLOAT", "REAL", "SMALLMONEY", "MONEY" });

        public VariableOptimitzar()
        {
        }

        public VariableOptimitzar(VariableOptimitzar original)
        {
            NomOriginal = original.NomOriginal;
            NomDefinitiva = original.NomDefinitiva;
            Valor = original.Valor;
            Tipus = original.Tipus;
        }

        /// <summary>
        /// Marks the variable Numeric when the upper-cased SQL type, such as "int", is in
        /// TIPUS_NUMERICS; any other type keeps Tipus at its default.
        /// </summary>
        public VariableOptimitzar(string nom, string tipus)
        {
            NomOriginal = nom;

            if (TIPUS_NUMERICS.Contains(tipus.ToUpper()))
            {
                Tipus = TipusVariableOptimitzar.Numeric;
            }
        }

    }
}
