using System.Reflection;

namespace DrabetecTools
{
    /// <summary>
    /// Eines generals.
    /// </summary>
    public static class EinesGenerals
    {
        /// <summary>
        /// Retorna el nom i la versió de l'assemblat.
        /// </summary>
        public static string GetAssemblyNameVersion(Assembly assembly)
        {
            // Version prints all four parts (major.minor.build.revision), separated from the name
            // by a single space.
            AssemblyName nom = assembly.GetName();
            return nom.Name + " " + nom.Version;
        }
    }
}
