// Stand-in for the smart-card vendor's .NET remoting client library: the APDU client channel and
// its transport sink, which hands each request to the card stand-in (Card.cs) in this process.
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

namespace SmartCard.Runtime.Remoting.Channels.APDU
{
    public class APDUClientChannel : IChannelSender
    {
        private readonly string name;
        private readonly IClientChannelSinkProvider provider;

        public APDUClientChannel() : this("apdu", new APDUClientFormatterSinkProvider())
        {
        }

        // Hangs the transport at the end of the given provider chain.
        public APDUClientChannel(string name, IClientChannelSinkProvider provider)
        {
            this.name = name;
            this.provider = provider;
            while (provider.Next != null)
                provider = provider.Next;
            provider.Next = new APDUTransportSink();
        }

        public string ChannelName
        {
            get { return name; }
        }

        public int ChannelPriority
        {
            get { return 1; }
        }

        // "apdu://host:port/uri" gives "apdu://host:port" and "uri"; any other URL gives null.
        public string Parse(string url, out string objectURI)
        {
            objectURI = null;
            if (url == null || !url.StartsWith("apdu://"))
                return null;
            int slash = url.IndexOf('/', "apdu://".Length);
            if (slash < 0)
                return null;
            objectURI = url.Substring(slash + 1);
            return url.Substring(0, slash);
        }

        public IMessageSink CreateMessageSink(string url, object remoteChannelData, out string objectURI)
        {
            if (Parse(url, out objectURI) == null)
                return null;
            return (IMessageSink)provider.CreateSink(this, url, remoteChannelData);
        }
    }

    // The chain's last provider and sink at once. "selfdiscover" finds the one card there is.
    internal class APDUTransportSink : IClientChannelSinkProvider, IClientChannelSink
    {
        public IClientChannelSinkProvider Next { get; set; }

        public IClientChannelSink NextChannelSink
        {
            get { return null; }
        }

        public IDictionary Properties
        {
            get { return null; }
        }

        public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
        {
            return this;
        }

        public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream,
            out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            byte[] request = new byte[requestStream.Length - requestStream.Position];
            requestStream.Read(request, 0, request.Length);
            responseHeaders = new TransportHeaders();
            // Unlike the vendor library's transport, which sends the request to a card reader,
            // this stub passes the bytes to Card.Process in this process and ignores the URL's
            // host and port.
            responseStream = new MemoryStream(Card.Process(request));
        }

        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
        {
            return null;
        }

        public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg,
            ITransportHeaders headers, Stream stream)
        {
            throw new NotSupportedException();
        }

        public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state,
            ITransportHeaders headers, Stream stream)
        {
            throw new NotSupportedException();
        }
    }
}
