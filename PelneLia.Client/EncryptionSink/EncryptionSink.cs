using System;
using System.IO;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Security.Permissions;

namespace PelneLia.Client.EncryptionSink
{
    // Encryption/Decryption utility for inbound and outbound streams.
    internal class EncryptionHelper
	{

		private EncryptionHelper() {}
        public static Stream ProcessOutboundStream(Stream inStream, String algorithm, Byte[] encryptionkey)
        {
           SymmetricAlgorithm sa = SymmetricAlgorithm.Create(algorithm);
            byte[] iv = null;

            if (algorithm == "Rijndael")
            {
                iv = new Byte[16];
            }
            else
            {
                iv = new Byte[8];
            }

            ICryptoTransform sse = sa.CreateEncryptor(encryptionkey, iv);

            int streamLength = (Int32) inStream.Length;

            if( streamLength != 0 ) 
            {
                Byte[] fromStreamBytes = new Byte[streamLength];
                long currentPosition = inStream.Position;

                inStream.Read(fromStreamBytes, 0, streamLength);
                Byte[] transformedBytes = sse.TransformFinalBlock(fromStreamBytes, 0, streamLength);
                inStream.Position = currentPosition;
                inStream.Write(transformedBytes, 0, transformedBytes.Length);
              
                inStream.Position = currentPosition;

            }

            return inStream; 
        }

        public static Stream ProcessInboundStream(Stream inStream, String algorithm, Byte[] encryptionkey)
		{
            SymmetricAlgorithm sa = SymmetricAlgorithm.Create(algorithm);
            byte[] iv = null;

            if (algorithm == "Rijndael")
            {
                iv = new Byte[16];
            }
            else
            {
                iv = new Byte[8];
            }

            ICryptoTransform sse = sa.CreateDecryptor(encryptionkey, iv);

            int streamLength = (Int32) (inStream.Length - inStream.Position);

            if( streamLength != 0 ) 
            {

                Byte[] fromStreamBytes = new Byte[streamLength];
                long currentPosition = inStream.Position;

                inStream.Read(fromStreamBytes, 0, streamLength);
                Byte[] transformedBytes = sse.TransformFinalBlock(fromStreamBytes, 0, streamLength);

                inStream.Position = currentPosition;
                inStream.Write(transformedBytes, 0, transformedBytes.Length);
                inStream.SetLength(inStream.Position);

                inStream.Position = currentPosition;
            }
            else
            {
                inStream.Position = 0;				
            }

            return inStream;
        }

	}

	// Delegate for optional processing of the input and output streams.
	public delegate MemoryStream InputOutputStreamProcessorDelegate(MemoryStream mem);

	// This provider takes two extra properties of delegate type.
	// Note the Next property as well. This is part of the contract
	// the provider should provide.
	public class EncryptionClientSinkProvider : IClientChannelSinkProvider 
	{
		// Next provider in the provider chain.
		private IClientChannelSinkProvider _nextProvider;

		// Encryption key buffer.
        private Byte[] _encryptionKey;

		// Encryption algorithm
		private String _encryptionAlgorithm;

		//Delegate for processing output stream
        private InputOutputStreamProcessorDelegate _outputStreamDelegate;

		//Delegate for processing input stream
        private InputOutputStreamProcessorDelegate _inputStreamDelegate;

		public EncryptionClientSinkProvider(System.Collections.IDictionary properties) {
			_encryptionAlgorithm = (String)properties["algorithm"];
			_encryptionKey = (Byte[])properties["key"];
			_inputStreamDelegate = (InputOutputStreamProcessorDelegate) properties["_inStreamDelegate"];
			_outputStreamDelegate = (InputOutputStreamProcessorDelegate) properties["_outStreamDelegate"];

			if(_encryptionKey == null) throw new ArgumentException();
		}

		// This is a part of the provider contract. The LinkDemand for
		// Infrastructure guards against untrusted callers using this public API.
		public IClientChannelSinkProvider Next 
		{
			[SecurityPermissionAttribute(
				SecurityAction.LinkDemand, 
				Flags=SecurityPermissionFlag.Infrastructure)] 
			get { return _nextProvider; }
			[SecurityPermissionAttribute(
				SecurityAction.LinkDemand, 
				Flags=SecurityPermissionFlag.Infrastructure)] 
			set { _nextProvider = value; } 
		}

		// This method takes care of creating the sink.
		// In our case we have it passed in the constructor by the 
		// properties dictionary so we use it.
		[SecurityPermissionAttribute(
			 SecurityAction.LinkDemand, 
			 Flags=SecurityPermissionFlag.Infrastructure)] 
		public IClientChannelSink CreateSink(
			IChannelSender channel, String url, Object remoteChannelData)
		{
			// We need to continue the sink chain, or our sink will end up being
			// the last sink in the chain.
			IClientChannelSink nextSink = 
			_nextProvider.CreateSink(channel, url, remoteChannelData);

			//Now we just return our encryption sink forming a chain
			return new EncryptionClientSink(nextSink, 
				_encryptionKey, 
				_encryptionAlgorithm,
				_inputStreamDelegate,
				_outputStreamDelegate);
		}
	}

	// This sink stands between the formatter and the transport: it encrypts
	// each request stream and decrypts each answer stream. It is used
	// synchronously only.
	public class EncryptionClientSink : IClientChannelSink
	{
		private IClientChannelSink _nextSink;

		private Byte[] _encryptionKey;

		private String _encryptionAlgorithm;

		private InputOutputStreamProcessorDelegate _inputStreamDelegate;

		private InputOutputStreamProcessorDelegate _outputStreamDelegate;

		public EncryptionClientSink(IClientChannelSink nextSink, Byte[] encryptionKey,
			String encryptionAlgorithm, InputOutputStreamProcessorDelegate inputStreamDelegate,
			InputOutputStreamProcessorDelegate outputStreamDelegate)
		{
			_nextSink = nextSink;
			_encryptionKey = encryptionKey;
			_encryptionAlgorithm = encryptionAlgorithm;
			_inputStreamDelegate = inputStreamDelegate;
			_outputStreamDelegate = outputStreamDelegate;
		}

		public IClientChannelSink NextChannelSink 
		{
			get { return _nextSink; }
		}

		public IDictionary Properties 
		{
			get { return null; }
		}

		public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders,
			Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
		{
			if (_outputStreamDelegate != null)
				requestStream = _outputStreamDelegate((MemoryStream)requestStream);
			requestStream = EncryptionHelper.ProcessOutboundStream(requestStream, _encryptionAlgorithm, _encryptionKey);

			_nextSink.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);

			responseStream = EncryptionHelper.ProcessInboundStream(responseStream, _encryptionAlgorithm, _encryptionKey);
			if (_inputStreamDelegate != null)
				responseStream = _inputStreamDelegate((MemoryStream)responseStream);
		}

		// Returning null lets the formatter make its own stream.
		public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
		{
			return null;
		}

		public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg,
			ITransportHeaders headers, Stream stream)
		{
			throw new NotSupportedException();
		}

		public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, Object state,
			ITransportHeaders headers, Stream stream)
		{
			throw new NotSupportedException();
		}
	}
}
