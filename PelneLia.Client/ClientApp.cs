/*
 * Checks that numeric arguments are made of decimal digits, then sends token or parameter data to
 * a remote Service on a smart card, or reads a token or response array back from it, over an
 * encrypted APDU remoting channel. Each public operation first calls Inicializace, which reads
 * AppConfig.xml and the key file, chains a formatter sink provider to an encryption sink provider,
 * registers the channel and gets a proxy. It then makes one Service call and unregisters the
 * channel in a finally block through UkonciSpojeni. The cardServer and channel fields carry the
 * proxy and channel from setup to teardown, so setup must run before every call.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Ports;
using System.Xml;
using System.Runtime.Remoting.Channels;

using SmartCard.Runtime.Remoting.Channels.APDU;

using PelneLia.Server;
using PelneLia.Client.EncryptionSink;
using System.Security.Cryptography;

namespace PelneLia.Client
{
	public class ClientApp
	{
		private Service cardServer;
		/// <summary>
		/// Inicializace replaces this initial instance before registering a channel, so only the
		/// replacement is ever registered.
		/// </summary>
		private APDUClientChannel channel = new APDUClientChannel();

		const string URL = "apdu://selfdiscover:33/EncryptionSinkService.uri";
		private void setService(Service cardServer)
		{
            this.cardServer = cardServer;
		}
        private Service getService()
        {
            return this.cardServer;
        }
        private void setChannel(APDUClientChannel channel)
        {
            this.channel = channel;
        }
        private APDUClientChannel getChannel()
        {
            return this.channel;
        }

        /// <summary>
        /// Funkce metoda naplnuje kartu tokeny
        /// </summary>
        /// <param name="a">První parametr jako String, jde o klíč pro MOC</param>
        /// <param name="sigPA">druhý parametr jako String, jde o podpis</param>
        /// <param name="r">Třetí parametr jako String, jde o modulus přislušný 
        /// tomuto tokenu</param>
        /// <returns> boolean po dokončení programu</returns>
        public bool TransferNaKartu_token(String a, String sigPA, String r)
        {
            // Every character of a must lie between '0' and '9'. For example, "12a" throws at
            // index 2, and an empty string passes.
            for (int i = 0; i <= a.Length - 1; i++)
            {
                if ((!('0' <= a[i])) || (!(a[i] <= '9')))
                    throw new InvalidDataException
                       ("Neplatný znak v čísle 'a'");
            }
            for (int i = 0; i <= r.Length - 1; i++)
            {
                if ((!('0' <= r[i])) || (!(r[i] <= '9')))
                    throw new InvalidDataException
                       ("Neplatný znak v čísle 'r'");
            }
            // The length is tested after the digits, so r may have up to 32 digits. A 33-digit r
            // fails here.
            if(r.Length > 32)
                throw new InvalidDataException
                       ("Příliš veliký parametr 'r'");

            // The try/finally unregisters the channel even when the card call throws, so the next
            // operation can register a channel with the same name again.
            Inicializace();
            try
            {
                getService().PutOnCard_token(a, sigPA, r);
            }
            finally
            {
                UkonciSpojeni();
            }
            // Returns true only on success, because every failure surfaces as an exception.
            return true;
        }

        public void TransferNaKartu_param(String c, String w, String q, Int32 mAP, int pocetTokenu)
        {
            // Each digit of w and q becomes its numeric value. For example, "407" gives {4, 0, 7}.
            int[] wInt = new int[w.Length];
            int[] qInt = new int[q.Length];
            for (int i = 0; i <= c.Length - 1; i++)
            {
                if ((!('0' <= c[i])) || (!(c[i] <= '9')))
                    throw new InvalidDataException
                       ("Neplatný znak v čísle 'c'.");
            }
            for (int i = 0; i <= w.Length - 1; i++)
            {
                if ((!('0' <= w[i])) || (!(w[i] <= '9')))
                    throw new InvalidDataException
                       ("Neplatný znak v čísle 'w'.");
                wInt[i] = w[i] - '0';
            }
            for (int i = 0; i <= q.Length - 1; i++)
            {
                if ((!('0' <= q[i])) || (!(q[i] <= '9')))
                    throw new InvalidDataException
                       ("Neplatný znak v modulu 'q'.");
                qInt[i] = q[i] - '0';
            }
            // mAP must be a single decimal digit, 0 through 9.
            if ((mAP < 0) || (mAP > 9))
                throw new InvalidDataException
                       ("Neplatná velikost parametru 'mAP'.");

            if (q.Length > 32)
                throw new InvalidDataException
                       ("Příliš veliký parametr 'q'.");
            // Only an upper bound is tested here, so zero or negative counts pass.
            if (pocetTokenu > 3)
                throw new InvalidDataException
                       ("Příliš mnoho tokenů. Maximální počet jsou 3 tokeny.");

            Inicializace();
            try
            {
                getService().PutOnCard_param(c, wInt, qInt, mAP);
            }
            finally
            {
                UkonciSpojeni();
            }
        }

        /// <summary>
        /// Metoda pro prepis listu tokenu na karte
        /// </summary>
        /// <param name="prepsat">Argument vstupu od uzivatele o vymazani 
        /// celeho listu tokenu predesly parametr</param>
        public void PrepisTokenList(bool prepsat)
        {

            Inicializace();
            try
            {
                getService().setEraseTokenList(prepsat);
            }
            finally
            {
                UkonciSpojeni();
            }
        }

        public string TransferZKarty_token()
        {
            Inicializace();
            string a;
            try
            {
                a = getService().GetFromCard_token();
            }
            finally
            {
                UkonciSpojeni();
            }
            return a;
        }

        /// <summary>
        /// e is passed to the card unchanged, and the card's array is returned as received.
        /// </summary>
        public int[] TransferZKarty_eResponse(int[] e)
        {
            Inicializace();
            int[] bResponse;
            try
            {
                bResponse = getService().GetFromCard_eResponse(e);
            }
            finally
            {
                UkonciSpojeni();
            }
            return bResponse;
        }
        
        #region Main

        public static void Main()
        {
        }
        #endregion

        private void Inicializace()
        {
            // Read the service config
            String encryptionAlgorithm = String.Empty;
            String encryptionKeyFile = String.Empty;
            Boolean securityChannel = false;

            // Choose algorithm and filename of the key
            StreamReader sr = new StreamReader("AppConfig.xml");
            XmlTextReader textReader = new XmlTextReader(sr);
            try
            {
                // Each node named "algorithm" or "keyfile" overwrites the earlier value, so the
                // last occurrence in the file wins.
                while (textReader.Read())
                {
                    switch (textReader.Name)
                    {
                        case "algorithm":
                            encryptionAlgorithm = textReader.ReadString();
                            break;
                        case "keyfile":
                            encryptionKeyFile = textReader.ReadString();
                            break;
                        default:
                            break;
                    }
                }
            }
            finally
            {
                textReader.Close();
                sr.Close();
            }

            // Reading key
            FileStream fs = new FileStream(encryptionKeyFile, FileMode.Open);
            // The whole key file becomes the key, so its length must be a key size the configured
            // algorithm accepts.
            byte[] encryptionKey = new Byte[fs.Length];
            fs.Read(encryptionKey, 0, encryptionKey.Length);
            fs.Close();

            // Passing key and algorithm to our encryption sink
            Hashtable properties = new Hashtable();

            // These two keys are what EncryptionClientSinkProvider reads, and its constructor
            // throws ArgumentException if "key" is null.
            properties["algorithm"] = encryptionAlgorithm;
            properties["key"] = encryptionKey;

            // Create APDUClientChannel
            IClientChannelSinkProvider provider =
               new APDUClientFormatterSinkProvider();
            // The formatter comes first and encryption second, so each request is serialized
            // before it is encrypted and each response is decrypted before it is deserialized.
            provider.Next = new EncryptionClientSinkProvider(properties);

            setChannel(new APDUClientChannel("EncryptionSinkClient", provider));
            // The second argument is ensureSecurity, which is passed as false.
            ChannelServices.RegisterChannel(channel, securityChannel);

            // Get the singleton proxy.
            setService((Service)Activator.GetObject(
            typeof(Service), URL));

        }

        /// <summary>
        /// Removes the channel that the most recent Inicializace call registered.
        /// </summary>
        private void UkonciSpojeni()
        {
            ChannelServices.UnregisterChannel(channel);
        }

	}
}
