// Stand-in for the smart-card vendor's .NET remoting client library: the formatter that heads the
// client channel's sink chain and turns each call into a BinaryFormatter stream and back.
using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Serialization.Formatters.Binary;

namespace SmartCard.Runtime.Remoting.Channels.APDU
{
    public class APDUClientFormatterSinkProvider : IClientChannelSinkProvider
    {
        public IClientChannelSinkProvider Next { get; set; }

        public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
        {
            return new APDUClientFormatterSink(Next.CreateSink(channel, url, remoteChannelData));
        }
    }

    internal class APDUClientFormatterSink : IMessageSink, IClientChannelSink
    {
        private readonly IClientChannelSink next;

        public APDUClientFormatterSink(IClientChannelSink next)
        {
            this.next = next;
        }

        public IMessageSink NextSink
        {
            get { return null; }
        }

        public IClientChannelSink NextChannelSink
        {
            get { return next; }
        }

        public IDictionary Properties
        {
            get { return null; }
        }

        public IMessage SyncProcessMessage(IMessage msg)
        {
            IMethodCallMessage call = (IMethodCallMessage)msg;
            MemoryStream request = new MemoryStream();
            new BinaryFormatter().Serialize(request, call);
            request.Position = 0;

            ITransportHeaders responseHeaders;
            Stream response;
            next.ProcessMessage(call, new TransportHeaders(), request, out responseHeaders, out response);
            return (IMessage)new BinaryFormatter().DeserializeMethodResponse(response, null, call);
        }

        public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink)
        {
            throw new NotSupportedException();
        }

        public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream,
            out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            throw new NotSupportedException();
        }

        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
        {
            throw new NotSupportedException();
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
