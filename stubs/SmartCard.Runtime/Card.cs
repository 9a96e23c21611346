// Plain stand-in for the smart card and the PelneLia service that runs on it: a device that these
// machines don't have. It is personalised with the algorithm and key file that AppConfig.xml in the
// working directory names, and keeps its state for the life of the process. The challenge response,
// (e * w) mod q, is this stand-in's own formula; the card's real one is not in the project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Xml;

namespace SmartCard.Runtime.Remoting.Channels.APDU
{
    internal static class Card
    {
        private static string algorithm;
        private static byte[] key;

        private static string c;
        private static int[] w;
        private static int[] q;
        private static int mAP;
        private static string t_r;
        // Each token is { a, sig_PA, r }, oldest first.
        private static readonly List<string[]> tokens = new List<string[]>();

        // Decrypts a request, runs the call and answers with its encrypted return message.
        public static byte[] Process(byte[] request)
        {
            if (key == null)
                Personalise();
            IMethodCallMessage call = (IMethodCallMessage)new BinaryFormatter()
                .Deserialize(new MemoryStream(Transform(false, request)));
            IMessage answer;
            try
            {
                answer = new ReturnMessage(Run(call.MethodName, call.Args), null, 0, null, call);
            }
            catch (Exception e)
            {
                answer = new ReturnMessage(e, call);
            }
            MemoryStream plain = new MemoryStream();
            new BinaryFormatter().Serialize(plain, answer);
            return Transform(true, plain.ToArray());
        }

        private static void Personalise()
        {
            XmlDocument config = new XmlDocument();
            config.Load("AppConfig.xml");
            algorithm = config.GetElementsByTagName("algorithm")[0].InnerText;
            key = File.ReadAllBytes(config.GetElementsByTagName("keyfile")[0].InnerText);
        }

        // The same cipher as the client's: an all-zero IV, 16 bytes for Rijndael, 8 for the others.
        private static byte[] Transform(bool encrypt, byte[] data)
        {
            SymmetricAlgorithm sa = SymmetricAlgorithm.Create(algorithm);
            byte[] iv = new byte[algorithm == "Rijndael" ? 16 : 8];
            ICryptoTransform transform = encrypt ? sa.CreateEncryptor(key, iv) : sa.CreateDecryptor(key, iv);
            return transform.TransformFinalBlock(data, 0, data.Length);
        }

        private static object Run(string method, object[] args)
        {
            switch (method)
            {
                case "PutOnCard_param":
                    c = (string)args[0];
                    w = (int[])args[1];
                    q = (int[])args[2];
                    mAP = (int)args[3];
                    return null;
                case "getC": return c;
                case "getW": return w;
                case "getQ": return q;
                case "getMAP": return mAP;
                case "PutOnCard_token":
                    tokens.Add(new[] { (string)args[0], (string)args[1], (string)args[2] });
                    return null;
                case "getCount": return tokens.Count;
                case "setEraseTokenList":
                    if ((bool)args[0])
                        tokens.Clear();
                    return null;
                case "GetFromCard_token":
                    if (tokens.Count == 0)
                        return null;
                    string[] token = tokens[0];
                    tokens.RemoveAt(0);
                    t_r = token[2];
                    return token[0];
                case "getT_r": return t_r;
                case "GetFromCard_eResponse":
                    BigInteger response = Number((int[])args[0]) * Number(w) % Number(q);
                    return response.ToString().Select(digit => digit - '0').ToArray();
                default:
                    throw new NotSupportedException(method);
            }
        }

        private static BigInteger Number(int[] digits)
        {
            return BigInteger.Parse(string.Concat(digits));
        }
    }
}
