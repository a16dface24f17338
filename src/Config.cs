using SCPLibrary.Connection;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Xml.Serialization;

namespace ODB
{
    /// <summary>
    /// Classe que conté la informació d'una connexió OPC de la base de dades de DRANOVAN.
    /// </summary>
    public class ConnexioOPC : INotifyPropertyChanged
    {
        /// <summary>
        /// Constructor de la classe <see cref="ConnexioOPC"/>.
        /// </summary>
        public ConnexioOPC()
        {

        }

        /// <summary>
        /// Constructor de la classe <see cref="ConnexioOPC"/>.
        /// </summary>
        public ConnexioOPC(string id, string ip, int port)
        {
            // Assigning through the properties raises PropertyChanged for each value and leaves
            // Connectada false. A port of 4841 equals the field's initial value, so that
            // assignment is skipped and raises nothing.
            ConnectorID = id;
            DireccioIP = ip;
            Port = port;
        }

        /// <summary>
        /// Submàquines programades.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, bool> Submaquines = new Dictionary<string, bool>();

        /// <summary>
        /// Robots fills programats.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, bool> RobotsFills = new Dictionary<string, bool>();

        /// <summary>
        /// IP de la càmera de cada submàquina.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, string> CameresSubmaquines = new Dictionary<string, string>();

        /// <summary>
        /// IP de la càmera de cada robot fill.
        /// </summary>
        [XmlIgnore]
        public Dictionary<string, string> CameresRobotsFills = new Dictionary<string, string>();

        #region Submàquines
        /// <summary>
        /// The four dictionaries are XmlIgnore and are never read from XML. They are filled only as
        /// a side effect of the property setters, which XmlSerializer also calls while loading. A
        /// key appears only after its property has been set to a value that differs from the
        /// current one. For example, Robot1="false" in the XML leaves RobotsFills without a
        /// "Robot_1" key, because false equals the default and the setter returns early.
        /// Robot1="true" yields "Robot_1" mapped to true.
        /// </summary>
        [XmlIgnore]
        private bool robot1;

        /// <summary>
        /// Obté o fixa si el robot de la submàquina Robot_Fills_1 està programat.
        /// </summary>
        [XmlAttribute]
        public bool Robot1
        {
            get { return robot1; }
            set
            {
                // The early return stops PropertyChanged from firing for repeated assignments. It
                // is also what keeps unchanged default values out of RobotsFills.
                if (robot1 == value) return;
                robot1 = value;
                // Changing whether a robot or submachine is programmed leaves Connectada as it is.
                // Only the camera and connection settings reset it.
                OnPropertyChanged("Robot1");
                // Remove followed by Add replaces the entry. Add alone would throw
                // ArgumentException the second time the property changes, and Remove on an absent
                // key only returns false.
                RobotsFills.Remove("Robot_1");
                RobotsFills.Add("Robot_1", value);
            }
        }

        [XmlIgnore]
        private bool robot2;

        /// <summary>
        /// Obté o fixa si el robot de la submàquina Robot_Fills_2 està programat.
        /// </summary>
        [XmlAttribute]
        public bool Robot2
        {
            get { return robot2; }
            set
            {
                if (robot2 == value) return;
                robot2 = value;
                OnPropertyChanged("Robot2");
                RobotsFills.Remove("Robot_2");
                RobotsFills.Add("Robot_2", value);
            }
        }

        [XmlIgnore]
        private bool robot3;

        /// <summary>
        /// Obté o fixa si el robot de la submàquina Robot_Fills_3 està programat.
        /// </summary>
        [XmlAttribute]
        public bool Robot3
        {
            get { return robot3; }
            set
            {
                if (robot3 == value) return;
                robot3 = value;
                OnPropertyChanged("Robot3");
                RobotsFills.Remove("Robot_3");
                RobotsFills.Add("Robot_3", value);
            }
        }

        [XmlIgnore]
        private bool robot4;

        /// <summary>
        /// Obté o fixa si el robot de la submàquina Robot_Fills_4 està programat.
        /// </summary>
        [XmlAttribute]
        public bool Robot4
        {
            get { return robot4; }
            set
            {
                if (robot4 == value) return;
                robot4 = value;
                OnPropertyChanged("Robot4");
                RobotsFills.Remove("Robot_4");
                RobotsFills.Add("Robot_4", value);
            }
        }
        #region Submatriu productes
        [XmlIgnore]
        private bool robot;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Robot està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Robot
        {
            get { return robot; }
            set
            {
                if (robot == value) return;
                robot = value;
                OnPropertyChanged("MXP_Robot");
                // The key equals the property name. CameraRobot uses the same "MXP_Robot" key in
                // CameresSubmaquines, so both dictionaries can be read with one submachine name.
                Submaquines.Remove("MXP_Robot");
                Submaquines.Add("MXP_Robot", value);
            }
        }

        [XmlIgnore]
        private bool entrada1;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Entrada1 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Entrada1
        {
            get { return entrada1; }
            set
            {
                if (entrada1 == value) return;
                entrada1 = value;
                OnPropertyChanged("MXP_Entrada1");
                Submaquines.Remove("MXP_Entrada1");
                Submaquines.Add("MXP_Entrada1", value);
            }
        }

        [XmlIgnore]
        private bool entrada2;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Entrada2 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Entrada2
        {
            get { return entrada2; }
            set
            {
                if (entrada2 == value) return;
                entrada2 = value;
                OnPropertyChanged("MXP_Entrada2");
                Submaquines.Remove("MXP_Entrada2");
                Submaquines.Add("MXP_Entrada2", value);
            }
        }

        [XmlIgnore]
        private bool entrada3;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Entrada3 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Entrada3
        {
            get { return entrada3; }
            set
            {
                if (entrada3 == value) return;
                entrada3 = value;
                OnPropertyChanged("MXP_Entrada3");
                Submaquines.Remove("MXP_Entrada3");
                Submaquines.Add("MXP_Entrada3", value);
            }
        }

        [XmlIgnore]
        private bool entrada4;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Entrada4 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Entrada4
        {
            get { return entrada4; }
            set
            {
                if (entrada4 == value) return;
                entrada4 = value;
                OnPropertyChanged("MXP_Entrada4");
                Submaquines.Remove("MXP_Entrada4");
                Submaquines.Add("MXP_Entrada4", value);
            }
        }

        [XmlIgnore]
        private bool sortida1;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Sortida1 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Sortida1
        {
            get { return sortida1; }
            set
            {
                if (sortida1 == value) return;
                sortida1 = value;
                OnPropertyChanged("MXP_Sortida1");
                Submaquines.Remove("MXP_Sortida1");
                Submaquines.Add("MXP_Sortida1", value);
            }
        }

        [XmlIgnore]
        private bool sortida2;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Sortida2 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Sortida2
        {
            get { return sortida2; }
            set
            {
                if (sortida2 == value) return;
                sortida2 = value;
                OnPropertyChanged("MXP_Sortida2");
                Submaquines.Remove("MXP_Sortida2");
                Submaquines.Add("MXP_Sortida2", value);
            }
        }

        [XmlIgnore]
        private bool sortida3;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Sortida3 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Sortida3
        {
            get { return sortida3; }
            set
            {
                if (sortida3 == value) return;
                sortida3 = value;
                OnPropertyChanged("MXP_Sortida3");
                Submaquines.Remove("MXP_Sortida3");
                Submaquines.Add("MXP_Sortida3", value);
            }
        }

        [XmlIgnore]
        private bool sortida4;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Sortida4 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Sortida4
        {
            get { return sortida4; }
            set
            {
                if (sortida4 == value) return;
                sortida4 = value;
                OnPropertyChanged("MXP_Sortida4");
                Submaquines.Remove("MXP_Sortida4");
                Submaquines.Add("MXP_Sortida4", value);
            }
        }
        #endregion

        #region Submatriu apilador
        [XmlIgnore]
        private bool apilador1;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Apilador1 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Apilador1
        {
            get { return apilador1; }
            set
            {
                if (apilador1 == value) return;
                apilador1 = value;
                OnPropertyChanged("MXP_Apilador1");
                Submaquines.Remove("MXP_Apilador1");
                Submaquines.Add("MXP_Apilador1", value);
            }
        }

        [XmlIgnore]
        private bool apilador2;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Apilador2 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Apilador2
        {
            get { return apilador2; }
            set
            {
                if (apilador2 == value) return;
                apilador2 = value;
                OnPropertyChanged("MXP_Apilador2");
                Submaquines.Remove("MXP_Apilador2");
                Submaquines.Add("MXP_Apilador2", value);
            }
        }

        [XmlIgnore]
        private bool apilador3;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Apilador3 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Apilador3
        {
            get { return apilador3; }
            set
            {
                if (apilador3 == value) return;
                apilador3 = value;
                OnPropertyChanged("MXP_Apilador3");
                Submaquines.Remove("MXP_Apilador3");
                Submaquines.Add("MXP_Apilador3", value);
            }
        }

        [XmlIgnore]
        private bool apilador4;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Apilador4 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Apilador4
        {
            get { return apilador4; }
            set
            {
                if (apilador4 == value) return;
                apilador4 = value;
                OnPropertyChanged("MXP_Apilador4");
                Submaquines.Remove("MXP_Apilador4");
                Submaquines.Add("MXP_Apilador4", value);
            }
        }
        #endregion

        #region Submatriu giradors
        [XmlIgnore]
        private bool girador1;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Girador1 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Girador1
        {
            get { return girador1; }
            set
            {
                if (girador1 == value) return;
                girador1 = value;
                OnPropertyChanged("MXP_Girador1");
                Submaquines.Remove("MXP_Girador1");
                Submaquines.Add("MXP_Girador1", value);
            }
        }

        [XmlIgnore]
        private bool girador2;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Girador2 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Girador2
        {
            get { return girador2; }
            set
            {
                if (girador2 == value) return;
                girador2 = value;
                OnPropertyChanged("MXP_Girador2");
                Submaquines.Remove("MXP_Girador2");
                Submaquines.Add("MXP_Girador2", value);
            }
        }

        [XmlIgnore]
        private bool girador3;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Girador3 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Girador3
        {
            get { return girador3; }
            set
            {
                if (girador3 == value) return;
                girador3 = value;
                OnPropertyChanged("MXP_Girador3");
                Submaquines.Remove("MXP_Girador3");
                Submaquines.Add("MXP_Girador3", value);
            }
        }

        [XmlIgnore]
        private bool girador4;

        /// <summary>
        /// Obté o fixa si la submàquina MXP_Girador4 està programada.
        /// </summary>
        [XmlAttribute]
        public bool MXP_Girador4
        {
            get { return girador4; }
            set
            {
                if (girador4 == value) return;
                girador4 = value;
                OnPropertyChanged("MXP_Girador4");
                Submaquines.Remove("MXP_Girador4");
                Submaquines.Add("MXP_Girador4", value);
            }
        }
        #endregion

        #region Càmeres submàquines

        [XmlIgnore]
        private string cameraEntrada2;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Entrada2.
        /// </summary>
        [XmlAttribute]
        public string CameraEntrada2
        {
            get { return cameraEntrada2; }
            set
            {
                // Strings compare by content here. The field starts null, so assigning null adds
                // no key. Assigning "" adds an entry holding an empty string, and assigning null
                // after an IP stores a null value under the key.
                if (cameraEntrada2 == value) return;
                cameraEntrada2 = value;
                OnPropertyChanged("CameraEntrada2");
                // Any camera IP change marks the connection as not connected. Through the
                // Connectada setter this also raises EstatConnexioOPC, so the connection must be
                // established again before it reports Connectada.
                Connectada = false;
                // Keys are the submachine names used in Submaquines, not the property names;
                // CameraEntrada2 writes under "MXP_Entrada2".
                CameresSubmaquines.Remove("MXP_Entrada2");
                CameresSubmaquines.Add("MXP_Entrada2", value);
            }
        }

        [XmlIgnore]
        private string cameraEntrada3;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Entrada3.
        /// </summary>
        [XmlAttribute]
        public string CameraEntrada3
        {
            get { return cameraEntrada3; }
            set
            {
                if (cameraEntrada3 == value) return;
                cameraEntrada3 = value;
                OnPropertyChanged("CameraEntrada3");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Entrada3");
                CameresSubmaquines.Add("MXP_Entrada3", value);
            }
        }

        [XmlIgnore]
        private string cameraEntrada4;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Entrada4.
        /// </summary>
        [XmlAttribute]
        public string CameraEntrada4
        {
            get { return cameraEntrada4; }
            set
            {
                if (cameraEntrada4 == value) return;
                cameraEntrada4 = value;
                OnPropertyChanged("CameraEntrada4");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Entrada4");
                CameresSubmaquines.Add("MXP_Entrada4", value);
            }
        }

        [XmlIgnore]
        private string cameraEntrada1;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Entrada1.
        /// </summary>
        [XmlAttribute]
        public string CameraEntrada1
        {
            get { return cameraEntrada1; }
            set
            {
                if (cameraEntrada1 == value) return;
                cameraEntrada1 = value;
                OnPropertyChanged("CameraEntrada1");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Entrada1");
                CameresSubmaquines.Add("MXP_Entrada1", value);
            }
        }

        [XmlIgnore]
        private string cameraSortida1;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Sortida1.
        /// </summary>
        [XmlAttribute]
        public string CameraSortida1
        {
            get { return cameraSortida1; }
            set
            {
                if (cameraSortida1 == value) return;
                cameraSortida1 = value;
                OnPropertyChanged("CameraSortida1");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Sortida1");
                CameresSubmaquines.Add("MXP_Sortida1", value);
            }
        }

        [XmlIgnore]
        private string cameraSortida2;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Sortida2.
        /// </summary>
        [XmlAttribute]
        public string CameraSortida2
        {
            get { return cameraSortida2; }
            set
            {
                if (cameraSortida2 == value) return;
                cameraSortida2 = value;
                OnPropertyChanged("CameraSortida2");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Sortida2");
                CameresSubmaquines.Add("MXP_Sortida2", value);
            }
        }

        [XmlIgnore]
        private string cameraSortida3;
        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Sortida3.
        /// </summary>
        [XmlAttribute]
        public string CameraSortida3
        {
            get { return cameraSortida3; }
            set
            {
                if (cameraSortida3 == value) return;
                cameraSortida3 = value;
                OnPropertyChanged("CameraSortida3");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Sortida3");
                CameresSubmaquines.Add("MXP_Sortida3", value);
            }
        }

        [XmlIgnore]
        private string cameraSortida4;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Sortida4.
        /// </summary>
        [XmlAttribute]
        public string CameraSortida4
        {
            get { return cameraSortida4; }
            set
            {
                if (cameraSortida4 == value) return;
                cameraSortida4 = value;
                OnPropertyChanged("CameraSortida4");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Sortida4");
                CameresSubmaquines.Add("MXP_Sortida4", value);
            }
        }

        [XmlIgnore]
        private string cameraRobot;
        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Robot.
        /// </summary>
        [XmlAttribute]
        public string CameraRobot
        {
            get { return cameraRobot; }
            set
            {
                if (cameraRobot == value) return;
                cameraRobot = value;
                OnPropertyChanged("CameraRobot");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Robot");
                CameresSubmaquines.Add("MXP_Robot", value);
            }
        }

        //Càmeres Giradors
        [XmlIgnore]
        private string cameraGirador1;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Girador1.
        /// </summary>
        [XmlAttribute]
        public string CameraGirador1
        {
            get { return cameraGirador1; }
            set
            {
                if (cameraGirador1 == value) return;
                cameraGirador1 = value;
                OnPropertyChanged("CameraGirador1");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Girador1");
                CameresSubmaquines.Add("MXP_Girador1", value);
            }
        }

        [XmlIgnore]
        private string cameraGirador2;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Girador2.
        /// </summary>
        [XmlAttribute]
        public string CameraGirador2
        {
            get { return cameraGirador2; }
            set
            {
                if (cameraGirador2 == value) return;
                cameraGirador2 = value;
                OnPropertyChanged("CameraGirador2");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Girador2");
                CameresSubmaquines.Add("MXP_Girador2", value);
            }
        }

        [XmlIgnore]
        private string cameraGirador3;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Girador3.
        /// </summary>
        [XmlAttribute]
        public string CameraGirador3
        {
            get { return cameraGirador3; }
            set
            {
                if (cameraGirador3 == value) return;
                cameraGirador3 = value;
                OnPropertyChanged("CameraGirador3");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Girador3");
                CameresSubmaquines.Add("MXP_Girador3", value);
            }
        }

        [XmlIgnore]
        private string cameraGirador4;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Girador4.
        /// </summary>
        [XmlAttribute]
        public string CameraGirador4
        {
            get { return cameraGirador4; }
            set
            {
                if (cameraGirador4 == value) return;
                cameraGirador4 = value;
                OnPropertyChanged("CameraGirador4");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Girador4");
                CameresSubmaquines.Add("MXP_Girador4", value);
            }
        }

        //Càmeres apiladors
        [XmlIgnore]
        private string cameraApilador1;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Apilador1.
        /// </summary>
        [XmlAttribute]
        public string CameraApilador1
        {
            get { return cameraApilador1; }
            set
            {
                if (cameraApilador1 == value) return;
                cameraApilador1 = value;
                OnPropertyChanged("CameraApilador1");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Apilador1");
                CameresSubmaquines.Add("MXP_Apilador1", value);
            }
        }

        [XmlIgnore]
        private string cameraApilador2;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Apilador2.
        /// </summary>
        [XmlAttribute]
        public string CameraApilador2
        {
            get { return cameraApilador2; }
            set
            {
                if (cameraApilador2 == value) return;
                cameraApilador2 = value;
                OnPropertyChanged("CameraApilador2");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Apilador2");
                CameresSubmaquines.Add("MXP_Apilador2", value);
            }
        }

        [XmlIgnore]
        private string cameraApilador3;
        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Apilador3.
        /// </summary>
        [XmlAttribute]
        public string CameraApilador3
        {
            get { return cameraApilador3; }
            set
            {
                if (cameraApilador3 == value) return;
                cameraApilador3 = value;
                OnPropertyChanged("CameraApilador3");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Apilador3");
                CameresSubmaquines.Add("MXP_Apilador3", value);
            }
        }

        [XmlIgnore]
        private string cameraApilador4;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Apilador4.
        /// </summary>
        [XmlAttribute]
        public string CameraApilador4
        {
            get { return cameraApilador4; }
            set
            {
                if (cameraApilador4 == value) return;
                cameraApilador4 = value;
                OnPropertyChanged("CameraApilador4");
                Connectada = false;
                CameresSubmaquines.Remove("MXP_Apilador4");
                CameresSubmaquines.Add("MXP_Apilador4", value);
            }
        }


        #endregion

        #region Càmeres robots fills
        [XmlIgnore]
        private string cameraRobot1;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Robot1.
        /// </summary>
        [XmlAttribute]
        public string CameraRobot1
        {
            get { return cameraRobot1; }
            set
            {
                if (cameraRobot1 == value) return;
                cameraRobot1 = value;
                OnPropertyChanged("CameraRobot1");
                Connectada = false;
                // This uses the same "Robot_1" key as RobotsFills, so the two dictionaries can be
                // matched by key.
                CameresRobotsFills.Remove("Robot_1");
                CameresRobotsFills.Add("Robot_1", value);
            }
        }

        [XmlIgnore]
        private string cameraRobot2;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Robot2.
        /// </summary>
        [XmlAttribute]
        public string CameraRobot2
        {
            get { return cameraRobot2; }
            set
            {
                if (cameraRobot2 == value) return;
                cameraRobot2 = value;
                OnPropertyChanged("CameraRobot2");
                Connectada = false;
                CameresRobotsFills.Remove("Robot_2");
                CameresRobotsFills.Add("Robot_2", value);
            }
        }

        [XmlIgnore]
        private string cameraRobot3;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Robot3.
        /// </summary>
        [XmlAttribute]
        public string CameraRobot3
        {
            get { return cameraRobot3; }
            set
            {
                if (cameraRobot3 == value) return;
                cameraRobot3 = value;
                OnPropertyChanged("CameraRobot3");
                Connectada = false;
                CameresRobotsFills.Remove("Robot_3");
                CameresRobotsFills.Add("Robot_3", value);
            }
        }

        [XmlIgnore]
        private string cameraRobot4;

        /// <summary>
        /// Obté o fixa la IP de la càmera de MXP_Robot4.
        /// </summary>
        [XmlAttribute]
        public string CameraRobot4
        {
            get { return cameraRobot4; }
            set
            {
                if (cameraRobot4 == value) return;
                cameraRobot4 = value;
                OnPropertyChanged("CameraRobot4");
                Connectada = false;
                CameresRobotsFills.Remove("Robot_4");
                CameresRobotsFills.Add("Robot_4", value);
            }
        }
        #endregion
        #endregion

        [XmlIgnore]
        private string connectorID;

        /// <summary>
        /// Obté o fixa l'ID del connector que s'usarà en totes les connexions amb aquest servidor OPC.
        /// </summary>
        [XmlAttribute]
        public string ConnectorID
        {
            get { return connectorID; }
            set
            {
                if (connectorID == value) return;
                connectorID = value;
                OnPropertyChanged("ConnectorID");
                // Any change to how the server is reached drops Connectada to false. DireccioIP,
                // Port, Tipus, NomServei, Sufix, Continent, Camares, Almacen and every camera IP
                // do the same.
                Connectada = false;
            }
        }

        [XmlIgnore]
        private string direccioIP;

        /// <summary>
        /// Obté o fixa la IP del servidor OPC.
        /// </summary>
        [XmlAttribute]
        public string DireccioIP
        {
            get { return direccioIP; }
            set
            {
                if (direccioIP == value) return;
                direccioIP = value;
                OnPropertyChanged("DireccioIP");
                Connectada = false;
            }
        }


        /// <summary>
        /// This value stays in effect when the XML has no Port attribute or the parameterless
        /// constructor is used.
        /// </summary>
        [XmlIgnore]
        private int port = 4841;

        /// <summary>
        /// Obté o fixa el port del servidor OPC.
        /// </summary>
        [XmlAttribute]
        public int Port
        {
            get { return port; }
            set
            {
                if (port == value) return;
                port = value;
                OnPropertyChanged("Port");
                Connectada = false;
            }
        }


        [XmlIgnore]
        private ConnectorType tipus;

        /// <summary>
        /// Obté o fixa el tipus de connexió que s'utilitza amb el servidor OPC.
        /// </summary>
        [XmlAttribute]
        public ConnectorType Tipus
        {
            get { return tipus; }
            set
            {
                if (tipus == value) return;
                tipus = value;
                OnPropertyChanged("Tipus");
                Connectada = false;
            }
        }


        [XmlIgnore]
        private string nomServei;

        /// <summary>
        /// Obté o fixa el nom del servei del servidor OPC.
        /// </summary>
        [XmlAttribute]
        public string NomServei
        {
            get { return nomServei; }
            set
            {
                if (nomServei == value) return;
                nomServei = value;
                OnPropertyChanged("NomServei");
                Connectada = false;
            }
        }

        [XmlIgnore]
        private string sufix;
        /// <summary>
        /// Obté o fixa el sufix que farà servir aquest servidor.
        /// </summary>
        [XmlAttribute]
        public string Sufix
        {
            get { return sufix; }
            set
            {
                if (sufix == value) return;
                sufix = value;
                OnPropertyChanged("Sufix");
                Connectada = false;
            }
        }

        [XmlIgnore]
        private string continent;
        /// <summary>
        /// Obté o fixa el continent (de la màquina o maquinàries que s'estan controlant).
        /// </summary>
        [XmlAttribute]
        public string Continent
        {
            get { return continent; }
            set
            {
                if (continent == value) return;
                continent = value;
                OnPropertyChanged("Continent");
                Connectada = false;
            }
        }
        #region Configuració de les càmeres
        /// <summary>
        /// This starts as an empty string rather than null, so Camares returns "" when the
        /// attribute is absent.
        /// </summary>
        [XmlIgnore]
        private string camares = "";
        /// <summary>
        /// Obté o fixa les càmeres connectades al servidor OPC.
        /// </summary>
        [XmlAttribute]
        public string Camares
        {
            get { return camares; }
            set
            {
                if (camares == value) return;
                camares = value;
                OnPropertyChanged("Camares");
                Connectada = false;
            }
        }

        #endregion

        [XmlIgnore]
        private int almacen;
        /// <summary>
        /// Obté o fixa el codi de l'almacen actiu.
        /// </summary>
        [XmlAttribute]
        public int Almacen
        {
            get { return almacen; }
            set
            {
                if (almacen == value) return;
                almacen = value;
                OnPropertyChanged("Almacen");
                Connectada = false;
            }
        }

        [XmlIgnore]
        private string tipusMaquina;
        /// <summary>
        /// Obté o fixa el nom del tipus de màquina actiu.
        /// </summary>
        [XmlAttribute]
        public string TipusMaquina
        {
            get { return tipusMaquina; }
            set
            {
                // Unlike the connection settings, a change of TipusMaquina does not reset
                // Connectada.
                if (tipusMaquina == value) return;
                tipusMaquina = value;
                OnPropertyChanged("TipusMaquina");
                
            }
        }


        /// <summary>
        /// Obté o fixa la variable per connectar l'heartbeat del PC amb el PLC.
        /// </summary>
        [XmlIgnore]
        private string nomVarHeartbeatPC;
        /// <summary>
        /// The public property carries neither XmlAttribute nor XmlIgnore, so XmlSerializer writes
        /// it as a child element rather than an attribute. The XmlIgnore above applies to the
        /// private field. Changing this value does not reset Connectada.
        /// </summary>
        public string NomVarHeartbeatPC
        {
            get { return nomVarHeartbeatPC; }
            set
            {
                if (nomVarHeartbeatPC == value) return;
                nomVarHeartbeatPC = value;
                OnPropertyChanged("NomVarHeartbeatPC");
            }
        }

        /// <summary>
        /// Obté o fixa la variable per connectar l'heartbeat del PLC amb el PC.
        /// </summary>
        [XmlIgnore]
        private string nomVarHeartbeatPLC;
        public string NomVarHeartbeatPLC
        {
            get { return nomVarHeartbeatPLC; }
            set
            {
                if (nomVarHeartbeatPLC == value) return;
                nomVarHeartbeatPLC = value;
                OnPropertyChanged("NomVarHeartbeatPLC");
            }
        }

        /// <summary>
        /// Runtime state only; XmlSerializer does not read or write private fields.
        /// </summary>
        SCPLibrary.Binding.IVariableBinding vbHeartbeatPC;
        SCPLibrary.Binding.IVariableBinding vbHeartbeatPLC;
        /// <summary>
        /// This holds the last PLC value seen. It starts false, so a first true value from the PLC
        /// counts as a change.
        /// </summary>
        bool heartbeatPLCAnterior;
        /// <summary>
        /// This counts ComprovarHeartbeat calls since the last PLC toggle. HeartbeatChanged and
        /// ConnectarHeartbeat reset it to 0.
        /// </summary>
        int cHeartbeatPLC = 0;
        const int MAX_HEARTBEAT_PLC = 30;

        /// <summary>
        /// Indica que s'ha de reconnectar els heartbeat a causa d'un error de connexió.
        /// </summary>
        [XmlIgnore]
        public bool ReconnectarHeartbeat { get; private set; } = true;

        /// <summary>
        /// Connecta els heartbeats amb el PLC.
        /// </summary>
        public Tuple<bool,bool> ConnectarHeartbeat()
        {
            // The count restarts so that calls made before connecting are not held against the
            // PLC. Otherwise a stale count could report a missed heartbeat right away.
            cHeartbeatPLC = 0;
            bool hbPC = false;
            bool hbPLC = false;
            // A null or empty name skips that heartbeat entirely and its tuple item stays false.
            // For the PLC side, ComprovarHeartbeat then always returns true.
            if (!string.IsNullOrEmpty(NomVarHeartbeatPC))
            {
                if (vbHeartbeatPC == null)
                { 
                    // The binding takes the ConnectorID current at creation. Later changes to
                    // ConnectorID or NomVarHeartbeatPC do not reach an existing binding, because
                    // it is only created while null.
                    vbHeartbeatPC = SCPLibrary.Binding.BindingFactory.Create(ConnectorID, NomVarHeartbeatPC, 100);
                    hbPC = true;
                }
                else if (ReconnectarHeartbeat)
                {
                    // An existing binding is reconnected only while ReconnectarHeartbeat is set,
                    // which is initially and after DesconnectarHeartbeat. Otherwise it is left
                    // alone and its tuple item is false.
                    vbHeartbeatPC.Connect();
                    hbPC = true;
                }
            }
            
            if (!string.IsNullOrEmpty(NomVarHeartbeatPLC))
            {
                if (vbHeartbeatPLC == null)
                { 
                    vbHeartbeatPLC = SCPLibrary.Binding.BindingFactory.Create(ConnectorID, NomVarHeartbeatPLC, 100);
                    // The handler is attached only when the binding is created. The reconnect
                    // branch does not subscribe again, so each notification runs HeartbeatChanged
                    // once.
                    vbHeartbeatPLC.BindingChangedNotification += HeartbeatChanged;
                    hbPLC = true;
                }
                else if (ReconnectarHeartbeat)
                {
                    vbHeartbeatPLC.Connect();
                    hbPLC = true;
                }
            }
            // This is cleared even when both names are empty. A later call still creates missing
            // bindings, but it will not reconnect existing ones until DesconnectarHeartbeat sets
            // the flag again.
            ReconnectarHeartbeat = false;
            // Item1 is the PC heartbeat and Item2 the PLC heartbeat. Each is true only if this
            // call created or reconnected that binding. Two calls in a row with both names set
            // return (true, true) and then (false, false).
            return new Tuple<bool, bool>(hbPC, hbPLC);
        }

        /// <summary>
        /// Desconnecta els heartbeats amb el PLC.
        /// </summary>
        public void DesconnectarHeartbeat()
        {
            // The null-conditional calls allow this before any ConnectarHeartbeat. The bindings
            // are kept rather than discarded, so the next ConnectarHeartbeat reconnects the same
            // objects instead of creating new ones with a second handler.
            vbHeartbeatPC?.Disconnect();
            vbHeartbeatPLC?.Disconnect();
            ReconnectarHeartbeat = true;
        }

        private void HeartbeatChanged(SCPLibrary.Binding.IVariableBinding variableBinding, bool valueChanged, bool statusChanged)
        {
            // Notifications that report only a status change do not count as a heartbeat.
            if (!valueChanged) return;
            // Checking Value for null keeps B from being read before the PLC has delivered a
            // value. Only a toggle against the last seen value resets the counter, so a PLC that
            // writes the same value again and again is still counted as silent.
            if (variableBinding.Value != null &&  heartbeatPLCAnterior != variableBinding.B)
            {
                heartbeatPLCAnterior = variableBinding.B;
                cHeartbeatPLC = 0;
            }
        }

        /// <summary>
        /// Canvia l'heartbeat del PC.
        /// </summary>
        public void EstablirHeartbeat()
        {
            // A value must have been read before it can be toggled; until then nothing is written.
            // Each call flips the value once.
            if (vbHeartbeatPC != null && vbHeartbeatPC.Value != null)
                vbHeartbeatPC.B = !vbHeartbeatPC.B;
        }

        /// <summary>
        /// Comprova si l'heartbeat del PLC si ha canviat.
        /// </summary>
        /// <returns></returns>
        public bool ComprovarHeartbeat()
        {
            // Without a PLC binding the check always passes. That covers an empty
            // NomVarHeartbeatPLC, or ConnectarHeartbeat never having been called.
            if (vbHeartbeatPLC != null)
            {
                // With the PLC silent, calls 1 to 30 each return true and raise the count to 30.
                // Call 31 returns false and resets the count to 0. A PLC that stays silent is
                // therefore reported only on every 31st call, not on every call after the limit.
                if (cHeartbeatPLC >= MAX_HEARTBEAT_PLC)
                {
                    cHeartbeatPLC = 0;
                    return false;
                }
                else
                {
                    cHeartbeatPLC++;
                }
            }
            return true;
        }
        #region Habilitada i Connectada
        /// <summary>
        /// Connections start enabled, so an entry without the Habilitada attribute counts as
        /// enabled.
        /// </summary>
        [XmlIgnore]
        private bool habilitada = true;


        /// <summary>
        /// Obté o fixa si aquesta connexió es té en compte o no per establir connexions.
        /// </summary>
        [XmlAttribute]
        public bool Habilitada
        {
            get { return habilitada; }
            set
            {
                if (habilitada == value) return;
                habilitada = value;
                OnPropertyChanged("Habilitada");
                // EstatConnexioOPC is derived from Habilitada and Connectada, so changes to either
                // raise it. Disabling also forces Connectada false, and if it was true, listeners
                // receive EstatConnexioOPC twice.
                OnPropertyChanged("EstatConnexioOPC");
                Connectada = false;
            }
        }


        /// <summary>
        /// Connectada is XmlIgnore, so it is always false right after loading.
        /// </summary>
        [XmlIgnore]
        private bool connectada;

        /// <summary>
        /// Obté o fixa si aquesta connexió està connectada o no.
        /// </summary>
        [XmlIgnore]
        public bool Connectada
        {
            get { return connectada; }
            set
            {
                if (connectada == value) return;
                connectada = value;
                OnPropertyChanged("Connectada");
                OnPropertyChanged("EstatConnexioOPC");
            }
        }

        /// <summary>
        /// Obté l'estat de la connexió amb el servidor OPC.
        /// </summary>
        [XmlIgnore]
        public EstatConnexioOPC EstatConnexioOPC
        {
            // Habilitada takes priority. With Habilitada false and Connectada true the state is
            // Deshabilitada, which can happen because Connectada may be set true after disabling.
            get { return Habilitada ? Connectada ? EstatConnexioOPC.Connectada : EstatConnexioOPC.Desconnectada : EstatConnexioOPC.Deshabilitada; }
        }
        #endregion

        #region Implementació del INotifyPropertyChanged
        /// <summary>
        /// Ocorre quan es realitza algun canvi en alguna propietat d'aquesta classe.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Invoca l'esdeveniment <see cref="PropertyChanged"/>.
        /// </summary>
        /// <param name="propertyName"></param>
        public virtual void OnPropertyChanged(string propertyName)
        {
            // The null-conditional reads the event once, so raising it with no subscribers does
            // not throw.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }

    /// <summary>
    /// Classe que conté la informació d'una connexió TCP de la base de dades de DRANOVAN.
    /// </summary>
    public class ConfiguracioTCP
    {
        /// <summary>
        /// Constructor de la classe <see cref="ConfiguracioTCP"/>.
        /// </summary>
        public ConfiguracioTCP()
        {

        }

        /// <summary>
        /// Constructor de la classe <see cref="ConfiguracioTCP"/>.
        /// </summary>
        public ConfiguracioTCP(string id, string ip, int port)
        {
            // These are plain auto-properties, with no change notification and no check of the IP
            // or port.
            ConnectorID = id;
            DireccioIP = ip;
            Port = port;
        }

        /// <summary>
        /// Obté o fixa l'ID del connector que s'usarà en totes les connexions.
        /// </summary>
        [XmlAttribute]
        public string ConnectorID { get; set; }

        /// <summary>
        /// Obté o fixa la direcció IP de la connexió TCP.
        /// </summary>
        [XmlAttribute]
        public string DireccioIP { get; set; }

        /// <summary>
        /// Obté o fixa el port de la connexió TCP.
        /// </summary>
        [XmlAttribute]
        public int Port { get; set; }
    }

    /// <summary>
    /// Classe que conté la informació d'una taula de manteniment de la base de dades de DRANOVAN.
    /// </summary>
    public class TaulaManteniment
    {
        /// <summary>
        /// Obté o fixa el nom de la taula principal.
        /// </summary>
        [XmlAttribute]
        public string NomTaula { get; set; }

        /// <summary>
        /// Obté o fixa el nom de la taula on es volcaran les dades de la taula principal que ha superat el temps màxim d'actualització en dies.
        /// </summary>
        [XmlAttribute]
        public string NomTaulaBackup { get; set; }

        /// <summary>
        /// Obté o fixa el número de dies que pot estar actualitzada la taula principal abans de fer el volcat de dades en la taula de backup.
        /// </summary>
        [XmlAttribute]
        public int NumDies { get; set; }

        /// <summary>
        /// Constructor de la classe <see cref="TaulaManteniment"/>.
        /// </summary>
        public TaulaManteniment()
        {

        }
    }

    /// <summary>
    /// Classe que conté la informació d'una camera connectada.
    /// </summary>
    public class ConfiguracioCamera
    {
        /// <summary>
        /// ID Dels robots
        /// </summary>
        [XmlAttribute]
        public int ID { get; set; }
        [XmlAttribute]
        public int Pre { get; set; }
        [XmlAttribute]
        public int Post { get; set; }
    }

    /// <summary>
    /// Classe que conté la informació de connexió amb l'API de vídeo Axxon.
    /// </summary>
    public class ConfiguracioApiAxxon
    {
        [XmlAttribute]
        public string DireccioIP { get; set; }
        [XmlAttribute]
        public int Port { get; set; }
        [XmlAttribute]
        public string User { get; set; }
        [XmlAttribute]
        public string Password { get; set; }

        /// <summary>
        /// Constructor de la classe <see cref="ConfiguracioApiAxxon"/>.
        /// </summary>
        public ConfiguracioApiAxxon()
        {

        }

        /// <summary>
        /// Constructor de la classe <see cref="ConfiguracioApiAxxon"/>.
        /// </summary>
        public ConfiguracioApiAxxon(string DireccioIP, int Port, string User, string Password)
        {
            // The parameters share the property names, so this. is needed; without it each
            // assignment would write a parameter to itself.
            this.DireccioIP = DireccioIP;
            this.Port = Port;
            this.User = User;
            this.Password = Password;
        }
    }
}
