/*
 * Defines the XML-serialized configuration tree, with ConfiguracioODB as the root holding one
 * object or collection per section: general, schedule, log, localization, database, OPC and TCP
 * links, cameras, maintenance tables, optimizer and Azure sync. The root's constructor gives every
 * section except ConfiguracioApiAxxon an empty instance, so a section missing from the file is
 * still non-null after deserialization. Plain values map to XML attributes, while derived values
 * (tick-based times, milliseconds, connection strings) are marked XmlIgnore and computed from
 * them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using DrabetecTools;

namespace ODB
{
    public class ConfiguracioODB
    {
        public List<TaulaManteniment> TaulesManteniment;

        /// <summary>
        /// Runs before XmlSerializer fills the object, so these instances act as defaults that the
        /// file's contents replace.
        /// </summary>
        public ConfiguracioODB()
        {
            General                 = new ConfiguracioGeneral();
            Horari                  = new ConfiguracioHorari();
            ConfiguracioLog         = new ConfiguracioLog();
            ConfiguracioL10n        = new ConfiguracioL10n();
            ConfiguracioBDD         = new ConfiguracioBDD();
            ConnexionsOPC           = new ObservableCollection<ConnexioOPC>();
            ConfiguracionsTCP       = new ObservableCollection<ConfiguracioTCP>();
            ConfiguracionsCameres   = new List<ConfiguracioCamera>();
            BindingsOPC             = new ObservableCollection<BindingOPC>();
            BindingsTCP             = new ObservableCollection<BindingTCP>();
            VariablesTCP            = new ObservableCollection<VariableTCP>();
            TaulesManteniment       = new List<TaulaManteniment>();
            Optimitzador            = new OptimitzadorConfigGeneral();
            SincronitzadorAzure = new ConfiguracioSincronitzador();
        }

        /// <summary>
        /// A public field, not a property; XmlSerializer still writes it as a child element.
        /// </summary>
        public ConfiguracioSincronitzador SincronitzadorAzure;
        public ConfiguracioGeneral General { get; set; }
        public ConfiguracioHorari Horari { get; set; }
        public ConfiguracioLog ConfiguracioLog { get; set; }
        public ConfiguracioL10n ConfiguracioL10n { get; set; }
        public ConfiguracioBDD ConfiguracioBDD { get; set; }
        public ObservableCollection<ConnexioOPC> ConnexionsOPC { get; set; }
        public ObservableCollection<ConfiguracioTCP> ConfiguracionsTCP { get; set; }
        /// <summary>
        /// Not created by the constructor, so it stays null unless the XML contains it.
        /// </summary>
        public ConfiguracioApiAxxon ConfiguracioApiAxxon { get; set; }
        /// <summary>
        /// The list is written under a ConfiguracioCameres element, and each item is tagged
        /// ConfiguracioCameraAxxon; that is the only derived type mapped here.
        /// </summary>
        [XmlArray("ConfiguracioCameres")]
        [XmlArrayItem("ConfiguracioCameraAxxon", typeof(ConfiguracioCameraAxxon))]
        public List<ConfiguracioCamera> ConfiguracionsCameres { get; set; }
        public ObservableCollection<BindingOPC> BindingsOPC { get; set; }
        public ObservableCollection<BindingTCP> BindingsTCP { get; set; }
        public ObservableCollection<VariableTCP> VariablesTCP { get; set; }
        // Aquest ha d'estar el ultim
        public OptimitzadorConfigGeneral Optimitzador { get; set; }
    }

    /// <summary>
    /// Classe que representa la configuració general de l'aplicació.
    /// </summary>
    public class ConfiguracioGeneral
    {
        [XmlIgnore]
        public const int INTERVAL_CONNEXIO_OPC_DEFECTE = 600000;

        [XmlAttribute]
        public int MaxIntentsConnexioOPC { get; set; }
        /// <summary>
        /// If the attribute is missing from the XML, the serializer never calls the setter, so this
        /// initializer's value stays in place.
        /// </summary>
        [XmlAttribute]
        public int IntervalConnexioOPC { get; set; } = INTERVAL_CONNEXIO_OPC_DEFECTE;

    }

    /// <summary>
    /// Classe que representa la configuració de funcionament segons l'horari.
    /// </summary>
    public class ConfiguracioHorari
    {
        [XmlAttribute]
        public bool Activat { get; set; }
        /// <summary>
        /// TimeSpan has no XML attribute form, so the time is serialized as its tick count; for
        /// example, 08:00 is stored as 288000000000 (8 × 36000000000 ticks per hour).
        /// </summary>
        [XmlAttribute]
        public long Inici
        {
            get { return HoraInici.Ticks; }
            set { HoraInici = new TimeSpan(value); }
        }
        [XmlAttribute]
        public long Final
        {
            get { return HoraFinal.Ticks; }
            set { HoraFinal = new TimeSpan(value); }
        }
        [XmlIgnore]
        public TimeSpan HoraInici { get; set; }
        [XmlIgnore]
        public TimeSpan HoraFinal { get; set; }
    }

    public class OptimitzadorConfigGeneral
    {
        public OptimitzadorConfigGeneral()
        {
            TaulesOptimitzar = new ObservableCollection<Optimitzador>();
        }

        [XmlAttribute]
        public int FreqExecucioMinuts { get; set; }
        [XmlIgnore]
        public int FreqExecucio
        {
            get
            {
                // Converts minutes to milliseconds, so 5 gives 300000. The int product goes beyond
                // int range above 35791 minutes.
                return FreqExecucioMinuts * 60 * 1000;
            }
        }

        public ObservableCollection<Optimitzador> TaulesOptimitzar { get; set; }
    }

    public class ConfiguracioLog
    {
        public ConfiguracioLog() { }

        /// <summary>
        /// The serializer uses the parameterless constructor; this one is only for building a
        /// configuration in code.
        /// </summary>
        public ConfiguracioLog(string dir, int midaMax, int numMax)
        {
            Directori = dir;
            MidaMaxFitxer = midaMax;
            NumMaxFitxers = numMax;
        }

        [XmlAttribute]
        public string Directori { get; set; }
        [XmlAttribute]
        public int MidaMaxFitxer { get; set; }
        [XmlAttribute]
        public int NumMaxFitxers { get; set; }
    }

    public class ConfiguracioL10n
    {
        public ConfiguracioL10n() { }

        public ConfiguracioL10n(bool afegir, string idioma)
        {
            AfegirNoTrobats = afegir;
            IdiomaSeleccionat = idioma;
        }

        [XmlAttribute]
        public bool AfegirNoTrobats { get; set; }
        [XmlAttribute]
        public string IdiomaSeleccionat { get; set; }
    }

    public class ConfiguracioBDD
    {
        public ConfiguracioBDD() { }

        public ConfiguracioBDD(string ip, int port, string nom, string usuari, string pass, int freqEscriure)
        {
            DireccioIP = ip;
            Port = port;
            Nom = nom;
            Usuari = usuari;
            Contrasenya = pass;
            FrequenciaEscriure = freqEscriure;
        }

        /// <summary>
        /// Built by string interpolation, so a null field leaves its slot empty. Pais and Continent
        /// are not used in either string.
        /// </summary>
        [XmlIgnore]
        public string ConnectionString => $"Server=tcp:{DireccioIP},{Port};Database={Nom};User Id={Usuari};Password={Contrasenya};";
        /// <summary>
        /// The same as ConnectionString but without Database, so the login connects to the server's
        /// default database.
        /// </summary>
        [XmlIgnore]
        public string ServConnectionString => $"Server=tcp:{DireccioIP},{Port};User Id={Usuari};Password={Contrasenya};";

        [XmlAttribute]
        public string DireccioIP { get; set; }
        [XmlAttribute]
        public int Port { get; set; }
        [XmlAttribute]
        public string Nom { get; set; }
        [XmlAttribute]
        public string Pais { get; set; }
        [XmlAttribute]
        public string Continent { get; set; }
        [XmlAttribute]
        public string Usuari { get; set; }
        [XmlAttribute]
        public string Contrasenya { get; set; }
        [XmlAttribute]
        public int FrequenciaEscriure { get; set; }
    }
}
