// Stand-in for fo-dicom 4 (not served by the package registry): the network services Oblevan uses, over
// real DICOM associations (PS3.8 upper layer, PS3.7 DIMSE, commands in implicit VR little endian): the
// legacy DicomClient (C-STORE sender) and DicomServer/DicomService (C-ECHO and C-STORE receiver).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dicom.Log;

namespace Dicom
{
    /// <summary>
    /// fo-dicom's enum has further members, among them PresentationState, StructuredReport and Raw,
    /// which the StorageCategory below never yields in this stub.
    /// </summary>
    public enum DicomStorageCategory { None, Image, Document }

    public sealed partial class DicomUID
    {
        public static readonly DicomUID Verification = new DicomUID("1.2.840.10008.1.1");

        /// <summary>
        /// The storage SOP classes are those under 1.2.840.10008.5.1.4.1.1: the encapsulated documents
        /// (.104) count as Document, every other storage class as Image here.
        /// </summary>
        public DicomStorageCategory StorageCategory =>
            !UID.StartsWith("1.2.840.10008.5.1.4.1.1.") ? DicomStorageCategory.None
            : UID.StartsWith("1.2.840.10008.5.1.4.1.1.104.") ? DicomStorageCategory.Document : DicomStorageCategory.Image;

        public override bool Equals(object obj) => obj is DicomUID other && other.UID == UID;
        public override int GetHashCode() => UID.GetHashCode();
        public static bool operator ==(DicomUID a, DicomUID b) => a?.UID == b?.UID;
        public static bool operator !=(DicomUID a, DicomUID b) => !(a == b);
    }

    /// <summary>The data dictionary: this stand-in's few tags are known from the start.</summary>
    public class DicomDictionary
    {
        /// <summary>
        /// This is an empty object in the stub, while fo-dicom's default dictionary holds the full
        /// DICOM data dictionary of tags, names and VRs.
        /// </summary>
        public static DicomDictionary Default { get; } = new DicomDictionary();
    }
}

namespace Dicom.Log
{
    /// <summary>The log handed to each service; this stand-in writes none.</summary>
    public class Logger { }
}

namespace Dicom.Network
{
    /// <summary>
    /// These three enums keep one member each, while fo-dicom's also define the transient result,
    /// the service-provider sources and the other rejection reasons, with the same numeric codes.
    /// </summary>
    public enum DicomRejectResult { Permanent = 1 }
    public enum DicomRejectSource { ServiceUser = 1 }
    public enum DicomRejectReason { CalledAENotRecognized = 7 }
    // The abort source and reason are passed on as the A-ABORT carries them.
    public enum DicomAbortSource { }
    /// <summary>
    /// Both enums are empty here, unlike fo-dicom's, so a received abort arrives as an unnamed
    /// value cast from the PDU byte.
    /// </summary>
    public enum DicomAbortReason { }

    public class DicomNetworkException : DicomException
    {
        public DicomNetworkException(string message) : base(message) { }
    }

    public sealed class DicomStatus
    {
        internal ushort Code { get; }
        DicomStatus(ushort code) { Code = code; }
        public static readonly DicomStatus Success = new DicomStatus(0x0000);
        public static readonly DicomStatus ProcessingFailure = new DicomStatus(0x0110);
    }

    public abstract class DicomRequest
    {
        internal DicomUID SOPClassUID { get; set; }
    }

    public class DicomCStoreRequest : DicomRequest
    {
        public DicomFile File { get; }
        public DicomUID SOPInstanceUID { get; }

        public DicomCStoreRequest(string fileName)
            : this(DicomFile.Open(fileName), null, null) { }

        /// <summary>A request for the file; the UIDs are the command's (received) or, when null, the dataset's.</summary>
        internal DicomCStoreRequest(DicomFile file, string sopClassUID, string sopInstanceUID)
        {
            File = file;
            SOPClassUID = new DicomUID(sopClassUID ?? file.Dataset.Get<string>(DicomTag.SOPClassUID));
            SOPInstanceUID = new DicomUID(sopInstanceUID ?? file.Dataset.Get<string>(DicomTag.SOPInstanceUID));
        }
    }

    public class DicomCEchoRequest : DicomRequest
    {
        internal DicomCEchoRequest() { SOPClassUID = DicomUID.Verification; }
    }

    public abstract class DicomResponse
    {
        internal DicomStatus Status { get; }
        protected DicomResponse(DicomStatus status) { Status = status; }
    }

    public class DicomCStoreResponse : DicomResponse
    {
        public DicomCStoreResponse(DicomCStoreRequest request, DicomStatus status) : base(status) { }
    }

    public class DicomCEchoResponse : DicomResponse
    {
        public DicomCEchoResponse(DicomCEchoRequest request, DicomStatus status) : base(status) { }
    }

    public class DicomPresentationContext
    {
        internal byte ID { get; }
        public DicomUID AbstractSyntax { get; }
        internal List<DicomTransferSyntax> Proposed { get; } = new List<DicomTransferSyntax>();
        internal DicomTransferSyntax AcceptedTransferSyntax { get; set; }
        /// <summary>0 accepted, 3 abstract syntax not supported (until accepted), 4 no transfer syntax supported.</summary>
        internal byte Result { get; set; } = 3;

        internal DicomPresentationContext(byte id, DicomUID abstractSyntax) { ID = id; AbstractSyntax = abstractSyntax; }

        /// <summary>Accepts the first of the given syntaxes that the requestor proposed.</summary>
        public void AcceptTransferSyntaxes(params DicomTransferSyntax[] acceptedTransferSyntaxes)
        {
            AcceptedTransferSyntax = acceptedTransferSyntaxes.FirstOrDefault(Proposed.Contains);
            Result = AcceptedTransferSyntax != null ? (byte)0 : (byte)4;
        }
    }

    public class DicomAssociation
    {
        internal string CallingAE { get; set; }
        public string CalledAE { get; internal set; }
        public IList<DicomPresentationContext> PresentationContexts { get; } = new List<DicomPresentationContext>();
        /// <summary>The asynchronous operations window to propose (invoked, performed), if any.</summary>
        internal ushort[] AsyncOps { get; set; }
    }

    public interface INetworkStream
    {
        Stream AsStream();
    }

    public interface IDicomService
    {
        void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason);
        void OnConnectionClosed(Exception exception);
    }

    public interface IDicomServiceProvider : IDicomService
    {
        Task OnReceiveAssociationRequestAsync(DicomAssociation association);
        Task OnReceiveAssociationReleaseRequestAsync();
    }

    public interface IDicomCStoreProvider
    {
        DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request);
        void OnCStoreRequestException(string tempFileName, Exception e);
    }

    public interface IDicomCEchoProvider
    {
        DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request);
    }

    /// <summary>One side of an association: PDUs (PS3.8 9.3) and DIMSE messages in P-DATA-TF PDUs.</summary>
    internal class Link
    {
        const string ApplicationContext = "1.2.840.10008.3.1.1.1";
        const uint MaxPduLength = 16384;
        internal const byte AssociateRQ = 1, AssociateAC = 2, AssociateRJ = 3, PData = 4, ReleaseRQ = 5, ReleaseRP = 6, Abort = 7;

        readonly Stream stream;
        uint peerMaxPduLength;
        readonly MemoryStream commandBytes = new MemoryStream(), dataBytes = new MemoryStream();

        /// <summary>The last message received whole: its presentation context, command elements and dataset (or null).</summary>
        internal byte PcId { get; private set; }
        internal Dictionary<ushort, byte[]> Command { get; private set; }
        internal byte[] Data { get; private set; }

        internal Link(Stream stream) { this.stream = stream; }

        internal void Close() => stream.Close();

        static void Put(Stream s, params byte[] bytes) => s.Write(bytes, 0, bytes.Length);
        static byte[] BigEndian(uint value, int size) => Enumerable.Range(0, size).Select(i => (byte)(value >> 8 * (size - 1 - i))).ToArray();
        static int U16(byte[] b, int p) => b[p] << 8 | b[p + 1];
        static uint U32(byte[] b, int p) => (uint)U16(b, p) << 16 | (uint)U16(b, p + 2);
        static string Ascii(byte[] b, int p, int length) => Encoding.ASCII.GetString(b, p, length).Trim(' ', '\0');

        static void Item(Stream s, byte type, byte[] content)
        {
            Put(s, type, 0);
            Put(s, BigEndian((uint)content.Length, 2));
            Put(s, content);
        }

        /// <summary>The items (or sub-items) between p and end: type, content start and content length.</summary>
        static IEnumerable<(byte type, int start, int length)> Items(byte[] b, int p, int end)
        {
            for (; p + 4 <= end; p += 4 + U16(b, p + 2))
                yield return (b[p], p + 4, U16(b, p + 2));
        }

        internal void Write(byte type, byte[] body)
        {
            var pdu = new MemoryStream();
            Put(pdu, type, 0);
            Put(pdu, BigEndian((uint)body.Length, 4));
            Put(pdu, body);
            Put(stream, pdu.ToArray());
            stream.Flush();
        }

        /// <summary>Reads the next PDU; false when the peer closed the connection between PDUs.</summary>
        internal bool Read(out byte type, out byte[] body)
        {
            var header = new byte[6];
            type = 0;
            body = null;
            if (!Fill(header)) return false;
            type = header[0];
            body = new byte[U32(header, 2)];
            if (!Fill(body)) throw new IOException("The connection closed inside a PDU");
            return true;
        }

        bool Fill(byte[] buffer)
        {
            for (int n = 0, r; n < buffer.Length; n += r)
                if ((r = stream.Read(buffer, n, buffer.Length - n)) <= 0)
                    return n == 0 ? false : throw new IOException("The connection closed inside a PDU");
            return true;
        }

        /// <summary>Sends an A-ASSOCIATE-RQ, or with accept the A-ASSOCIATE-AC that answers it.</summary>
        internal void SendAssociate(DicomAssociation association, bool accept)
        {
            var body = new MemoryStream();
            Put(body, 0, 1, 0, 0);
            Put(body, Encoding.ASCII.GetBytes(association.CalledAE.PadRight(16).Substring(0, 16)));
            Put(body, Encoding.ASCII.GetBytes(association.CallingAE.PadRight(16).Substring(0, 16)));
            Put(body, new byte[32]);
            Item(body, 0x10, Encoding.ASCII.GetBytes(ApplicationContext));
            foreach (var pc in association.PresentationContexts)
            {
                var content = new MemoryStream();
                Put(content, pc.ID, 0, accept ? pc.Result : (byte)0, 0);
                if (!accept) Item(content, 0x30, Encoding.ASCII.GetBytes(pc.AbstractSyntax.UID));
                var syntaxes = accept ? new[] { pc.AcceptedTransferSyntax ?? DicomTransferSyntax.ImplicitVRLittleEndian } : pc.Proposed.ToArray();
                foreach (var syntax in syntaxes) Item(content, 0x40, Encoding.ASCII.GetBytes(syntax.UID.UID));
                Item(body, accept ? (byte)0x21 : (byte)0x20, content.ToArray());
            }
            var user = new MemoryStream();
            Item(user, 0x51, BigEndian(MaxPduLength, 4));
            Item(user, 0x52, Encoding.ASCII.GetBytes(DicomFile.ImplementationClassUID));
            if (!accept && association.AsyncOps != null)
                Item(user, 0x53, BigEndian(association.AsyncOps[0], 2).Concat(BigEndian(association.AsyncOps[1], 2)).ToArray());
            Item(body, 0x50, user.ToArray());
            Write(accept ? AssociateAC : AssociateRQ, body.ToArray());
        }

        /// <summary>Reads an A-ASSOCIATE-RQ into a new association, or an A-ASSOCIATE-AC into the proposed one.</summary>
        internal void ReadAssociate(byte[] body, DicomAssociation association)
        {
            association.CalledAE = Ascii(body, 4, 16);
            association.CallingAE = Ascii(body, 20, 16);
            foreach (var (type, start, length) in Items(body, 68, body.Length))
            {
                var subItems = Items(body, start + 4, start + length).ToList();
                var syntaxes = subItems.Where(s => s.type == 0x40).Select(s => DicomTransferSyntax.Parse(Ascii(body, s.start, s.length)));
                if (type == 0x20)
                {
                    var abstractSyntax = subItems.First(s => s.type == 0x30);
                    var pc = new DicomPresentationContext(body[start], new DicomUID(Ascii(body, abstractSyntax.start, abstractSyntax.length)));
                    pc.Proposed.AddRange(syntaxes);
                    association.PresentationContexts.Add(pc);
                }
                else if (type == 0x21)
                {
                    var pc = association.PresentationContexts.First(p => p.ID == body[start]);
                    pc.Result = body[start + 2];
                    if (pc.Result == 0) pc.AcceptedTransferSyntax = syntaxes.First();
                }
                else if (type == 0x50)
                    foreach (var s in Items(body, start, start + length).Where(s => s.type == 0x51))
                        peerMaxPduLength = U32(body, s.start);
            }
        }

        /// <summary>The command elements (group 0000) in implicit VR little endian, after their group length.</summary>
        internal static byte[] EncodeCommand(params (ushort element, object value)[] elements)
        {
            var values = new MemoryStream();
            var writer = new BinaryWriter(values);
            foreach (var (element, value) in elements)
            {
                byte[] data = value is string uid ? Encoding.ASCII.GetBytes(uid.Length % 2 == 1 ? uid + "\0" : uid) : BitConverter.GetBytes((ushort)value);
                writer.Write((ushort)0);
                writer.Write(element);
                writer.Write((uint)data.Length);
                writer.Write(data);
            }
            writer.Flush();
            return new byte[] { 0, 0, 0, 0, 4, 0, 0, 0 }.Concat(BitConverter.GetBytes((uint)values.Length)).Concat(values.ToArray()).ToArray();
        }

        internal ushort CommandUS(ushort element) => BitConverter.ToUInt16(Command[element], 0);
        internal string CommandUI(ushort element) => Ascii(Command[element], 0, Command[element].Length);

        /// <summary>Sends the command, then the dataset (if any), in PDVs that fit the peer's maximum PDU length.</summary>
        internal void SendMessage(byte pcId, byte[] command, byte[] dataset)
        {
            int size = (int)Math.Min(peerMaxPduLength == 0 ? 1u << 20 : peerMaxPduLength, 1u << 20) - 6;
            foreach (var (bytes, flags) in dataset == null ? new[] { (command, 1) } : new[] { (command, 1), (dataset, 0) })
                for (int offset = 0; offset == 0 || offset < bytes.Length; offset += size)
                {
                    int n = Math.Min(size, bytes.Length - offset);
                    var body = new MemoryStream();
                    Put(body, BigEndian((uint)n + 2, 4));
                    Put(body, pcId, (byte)(flags | (offset + n == bytes.Length ? 2 : 0)));
                    body.Write(bytes, offset, n);
                    Write(PData, body.ToArray());
                }
        }

        /// <summary>Takes in the PDVs of a P-DATA-TF PDU; true when they complete a message (Command, Data, PcId).</summary>
        internal bool Receive(byte[] body)
        {
            bool complete = false;
            foreach (int p in PdvOffsets(body))
            {
                int length = (int)U32(body, p) - 2;
                byte header = body[p + 5];
                PcId = body[p + 4];
                var target = (header & 1) != 0 ? commandBytes : dataBytes;
                target.Write(body, p + 6, length);
                if ((header & 2) == 0) continue;
                if ((header & 1) != 0)
                {
                    Command = new Dictionary<ushort, byte[]>();
                    byte[] bytes = commandBytes.ToArray();
                    for (int q = 0; q + 8 <= bytes.Length; q += 8 + BitConverter.ToInt32(bytes, q + 4))
                        Command[BitConverter.ToUInt16(bytes, q + 2)] = bytes.Skip(q + 8).Take(BitConverter.ToInt32(bytes, q + 4)).ToArray();
                    Data = null;
                    complete = CommandUS(0x0800) == 0x0101;
                }
                else
                {
                    Data = dataBytes.ToArray();
                    complete = true;
                }
                target.SetLength(0);
            }
            return complete;
        }

        static IEnumerable<int> PdvOffsets(byte[] body)
        {
            for (int p = 0; p + 6 <= body.Length; p += 4 + (int)U32(body, p))
                yield return p;
        }
    }

    public interface IDicomServer : IDisposable
    {
        /// <summary>Why the server failed to listen, or null.</summary>
        Exception Exception { get; }
    }

    public static class DicomServer
    {
        /// <summary>
        /// Listens on the port (all interfaces); each connection is served by a new T on its own thread. A port that
        /// can't be listened on throws nothing: the server records why and does not listen.
        /// </summary>
        public static IDicomServer Create<T>(int port) where T : DicomService, IDicomServiceProvider => new Listener(port, typeof(T));

        class NetworkStream : INetworkStream
        {
            readonly TcpClient client;
            internal NetworkStream(TcpClient client) { this.client = client; }
            public Stream AsStream() => client.GetStream();
        }

        class Listener : IDicomServer
        {
            readonly TcpListener listener;

            public Exception Exception { get; }

            internal Listener(int port, Type serviceType)
            {
                try
                {
                    listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                }
                catch (Exception e) when (e is ArgumentOutOfRangeException || e is SocketException)
                {
                    Exception = e;
                    return;
                }
                new Thread(() => Accept(serviceType)) { IsBackground = true }.Start();
            }

            void Accept(Type serviceType)
            {
                try
                {
                    while (true)
                    {
                        var client = listener.AcceptTcpClient();
                        var service = (DicomService)Activator.CreateInstance(serviceType, new NetworkStream(client), Encoding.ASCII, (Logger)null);
                        new Thread(service.Run) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) { } // the listener was stopped
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { } // stopped before the first accept
            }

            public void Dispose() => listener?.Stop();
        }
    }

    /// <summary>The acceptor side of one association: hands the association, its messages and its end to the provider interfaces.</summary>
    public abstract class DicomService
    {
        readonly Link link;
        DicomAssociation association;
        bool done;

        protected DicomService(INetworkStream stream, Encoding fallbackEncoding, Logger log)
        {
            // The fallback encoding and the logger are ignored in this stub, while fo-dicom uses
            // the encoding to read the text of datasets that name no character set and writes its
            // protocol log to the logger.
            link = new Link(stream.AsStream());
        }

        protected Task SendAssociationAcceptAsync(DicomAssociation association)
        {
            link.SendAssociate(association, true);
            return Task.CompletedTask;
        }

        protected Task SendAssociationRejectAsync(DicomRejectResult result, DicomRejectSource source, DicomRejectReason reason)
        {
            link.Write(Link.AssociateRJ, new byte[] { 0, (byte)result, (byte)source, (byte)reason });
            done = true;
            return Task.CompletedTask;
        }

        protected Task SendAssociationReleaseResponseAsync()
        {
            link.Write(Link.ReleaseRP, new byte[4]);
            done = true;
            return Task.CompletedTask;
        }

        internal void Run()
        {
            var provider = (IDicomServiceProvider)this;
            Exception error = null;
            try
            {
                while (!done && link.Read(out byte type, out byte[] body))
                {
                    if (type == Link.AssociateRQ)
                    {
                        association = new DicomAssociation();
                        link.ReadAssociate(body, association);
                        provider.OnReceiveAssociationRequestAsync(association).Wait();
                    }
                    else if (type == Link.PData && link.Receive(body)) Answer();
                    else if (type == Link.ReleaseRQ) provider.OnReceiveAssociationReleaseRequestAsync().Wait();
                    else if (type == Link.Abort)
                    {
                        provider.OnReceiveAbort((DicomAbortSource)body[2], (DicomAbortReason)body[3]);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            link.Close();
            provider.OnConnectionClosed(error);
        }

        /// <summary>Answers the C-ECHO-RQ or C-STORE-RQ just received.</summary>
        void Answer()
        {
            var pc = association.PresentationContexts.First(p => p.ID == link.PcId);
            ushort field = link.CommandUS(0x0100);
            var elements = new List<(ushort, object)> { (0x0002, link.CommandUI(0x0002)), (0x0100, (ushort)(field | 0x8000)), (0x0120, link.CommandUS(0x0110)), (0x0800, (ushort)0x0101) };
            DicomResponse response;
            // Every command other than C-ECHO is handled as a C-STORE here, while fo-dicom
            // dispatches each DIMSE type, such as C-FIND, C-MOVE or N-ACTION, to its own provider
            // interface.
            if (field == 0x0030) response = ((IDicomCEchoProvider)this).OnCEchoRequest(new DicomCEchoRequest());
            else
            {
                var store = (IDicomCStoreProvider)this;
                var syntax = pc.AcceptedTransferSyntax;
                var dataset = new DicomDataset();
                new DicomParser(link.Data, syntax.IsExplicitVR, syntax.IsBigEndian).ReadDataset(dataset, 0, link.Data.Length, false);
                var file = new DicomFile(dataset);
                file.FileMetaInfo.TransferSyntax = syntax;
                var request = new DicomCStoreRequest(file, link.CommandUI(0x0002), link.CommandUI(0x1000));
                try
                {
                    response = store.OnCStoreRequest(request);
                }
                catch (Exception ex)
                {
                    // The stub parses the received dataset in memory, so no temporary file exists
                    // and null is passed, whereas fo-dicom passes the name of the temporary file
                    // it wrote the received dataset to.
                    store.OnCStoreRequestException(null, ex);
                    response = new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
                }
                elements.Add((0x1000, request.SOPInstanceUID.UID));
            }
            elements.Insert(4, (0x0900, response.Status.Code));
            link.SendMessage(pc.ID, Link.EncodeCommand(elements.ToArray()), null);
        }
    }

    /// <summary>The legacy client: the requests added are sent over one association by Send.</summary>
    public class DicomClient
    {
        readonly List<DicomRequest> requests = new List<DicomRequest>();
        ushort[] asyncOps;

        /// <summary>Proposes an asynchronous operations window (0 is no limit).</summary>
        public void NegotiateAsyncOps(int invoked = 1, int performed = 1) => asyncOps = new[] { (ushort)invoked, (ushort)performed };

        public void AddRequest(DicomRequest request) => requests.Add(request);

        /// <summary>Associates, sends each C-STORE request and waits for its response, then releases; blocks until done.</summary>
        public void Send(string remoteHost, int remotePort, bool useTls, string callingAe, string calledAe, int millisecondsTimeout = 5000)
        {
            using (var tcp = new TcpClient())
            {
                if (!tcp.ConnectAsync(remoteHost, remotePort).Wait(millisecondsTimeout))
                    throw new DicomNetworkException($"Timed out connecting to {remoteHost}:{remotePort}");
                tcp.ReceiveTimeout = tcp.SendTimeout = millisecondsTimeout;
                Stream stream = tcp.GetStream();
                if (useTls)
                {
                    var tls = new SslStream(stream);
                    tls.AuthenticateAsClient(remoteHost);
                    stream = tls;
                }
                var link = new Link(stream);

                var association = new DicomAssociation { CallingAE = callingAe, CalledAE = calledAe, AsyncOps = asyncOps };
                // Only C-STORE requests are handled by this client, while fo-dicom's sends any
                // request type; here a request of another type stops Send at this cast with an
                // InvalidCastException.
                var stores = requests.Cast<DicomCStoreRequest>().ToList();
                foreach (var sopClass in stores.Select(r => r.SOPClassUID).Distinct())
                {
                    var pc = new DicomPresentationContext((byte)(2 * association.PresentationContexts.Count + 1), sopClass);
                    pc.Proposed.AddRange(stores.Where(r => r.SOPClassUID == sopClass).Select(r => r.File.FileMetaInfo.TransferSyntax)
                        .Append(DicomTransferSyntax.ImplicitVRLittleEndian).Distinct());
                    association.PresentationContexts.Add(pc);
                }
                link.SendAssociate(association, false);
                byte[] body = Next(link, Link.AssociateAC);
                link.ReadAssociate(body, association);

                ushort messageId = 1;
                foreach (var request in stores)
                {
                    var pc = association.PresentationContexts.FirstOrDefault(p => p.AbstractSyntax == request.SOPClassUID && p.Result == 0)
                        ?? throw new DicomNetworkException($"No accepted presentation context found for abstract syntax: {request.SOPClassUID}");
                    var data = new MemoryStream();
                    new DicomWriter(data, pc.AcceptedTransferSyntax.IsExplicitVR, pc.AcceptedTransferSyntax.IsBigEndian).WriteDataset(request.File.Dataset);
                    link.SendMessage(pc.ID, Link.EncodeCommand((0x0002, request.SOPClassUID.UID), (0x0100, (ushort)0x0001), (0x0110, messageId++),
                        (0x0700, (ushort)0), (0x0800, (ushort)0), (0x1000, request.SOPInstanceUID.UID)), data.ToArray());
                    // Each response is read only to wait for it: its status is not checked and no
                    // handler is called, whereas fo-dicom passes each response to the request's
                    // OnResponseReceived. The next request also waits for this one, whatever
                    // asynchronous operations window was proposed.
                    while (!link.Receive(Next(link, Link.PData))) { }
                }
                link.Write(Link.ReleaseRQ, new byte[4]);
                Next(link, Link.ReleaseRP);
            }
        }

        /// <summary>The body of the next PDU, which must be of the expected type.</summary>
        static byte[] Next(Link link, byte expected)
        {
            if (!link.Read(out byte type, out byte[] body)) throw new DicomNetworkException("The connection was closed by the peer");
            // A rejection comes out as a plain DicomNetworkException here, while fo-dicom throws
            // DicomAssociationRejectedException, which exposes the result, source and reason as
            // properties.
            if (type == Link.AssociateRJ) throw new DicomNetworkException($"Association rejected: result {body[1]}, source {body[2]}, reason {body[3]}");
            if (type == Link.Abort) throw new DicomNetworkException($"Association aborted: source {body[2]}, reason {body[3]}");
            if (type != expected) throw new DicomNetworkException($"Unexpected PDU type {type}");
            return body;
        }
    }
}
