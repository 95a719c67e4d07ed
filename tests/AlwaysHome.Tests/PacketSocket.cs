/*
 * Exchanges raw IPv4 packets with one network interface through a Linux packet socket reached over
 * P/Invoke into libc, bypassing the local IP stack. The constructor opens the socket and binds it
 * to a link-level address. Send reuses that same address as the destination. Receive reads with a
 * 200 ms timeout and skips the copies of packets this socket sent itself. EchoRequest builds
 * complete ICMP echo packets, and Checksum fills in their header checksums.
 */
using System;
using System.Runtime.InteropServices;

namespace AlwaysHome.Tests
{
    /// <summary>
    /// A Linux packet socket on one interface: what it sends leaves through that interface (into
    /// the tap, toward the helper), and it sees the IPv4 packets that come in on it. The packets
    /// carry loopback addresses and never reach the IP stack of this machine.
    /// </summary>
    sealed class PacketSocket : IDisposable
    {
        /// <summary>
        /// Linux values for the socket family, the datagram packet type, the IPv4 ethertype, the
        /// socket-option level and receive-timeout option, and the packet type that marks a frame
        /// as sent from this host.
        /// </summary>
        const int AF_PACKET = 17, SOCK_DGRAM = 2, ETH_P_IP = 0x0800, SOL_SOCKET = 1, SO_RCVTIMEO = 20, PACKET_OUTGOING = 4;

        [DllImport("libc", SetLastError = true)]
        static extern int socket(int domain, int type, int protocol);

        [DllImport("libc", SetLastError = true)]
        static extern int bind(int fd, byte[] address, int length);

        [DllImport("libc", SetLastError = true)]
        static extern int setsockopt(int fd, int level, int name, long[] value, int length);

        [DllImport("libc", SetLastError = true)]
        static extern int sendto(int fd, byte[] buffer, int length, int flags, byte[] address, int addressLength);

        [DllImport("libc", SetLastError = true)]
        static extern int recvfrom(int fd, byte[] buffer, int length, int flags, byte[] address, ref int addressLength);

        [DllImport("libc")]
        static extern int close(int fd);

        [DllImport("libc")]
        static extern int if_nametoindex(string name);

        readonly int fd;
        /// <summary>
        /// A sockaddr_ll of 20 bytes. It is filled once in the constructor and then serves both as
        /// the bind address and as the destination of every Send.
        /// </summary>
        readonly byte[] address = new byte[20];

        public PacketSocket(string interfaceName)
        {
            // With SOCK_DGRAM the kernel adds and strips the link header, so callers deal only
            // with IP packets. The protocol must be given in network byte order.
            fd = socket(AF_PACKET, SOCK_DGRAM, IPAddressOrder(ETH_P_IP));
            // sockaddr_ll: family, protocol, interface index, ..., address length 6, broadcast MAC
            BitConverter.GetBytes((ushort)AF_PACKET).CopyTo(address, 0);
            // The protocol field of sockaddr_ll is also in network byte order, so 0x0800 is stored
            // as its swapped form.
            BitConverter.GetBytes((ushort)IPAddressOrder(ETH_P_IP)).CopyTo(address, 2);
            // The interface index comes from the name. An unknown name yields 0, which the bind
            // below may not reject.
            BitConverter.GetBytes(if_nametoindex(interfaceName)).CopyTo(address, 4);
            // Byte 11 is the hardware address length, and bytes 12 to 17 that follow hold a
            // broadcast MAC as the link destination.
            address[11] = 6;
            for (int i = 12; i < 18; i++)
            {
                address[i] = 0xff;
            }
            // The errno reported is the one left by whichever call failed, socket or bind.
            if (fd < 0 || bind(fd, address, address.Length) != 0)
            {
                throw new InvalidOperationException("packet socket: errno " + Marshal.GetLastWin32Error());
            }
            // Two 64-bit longs form a timeval of 0 s and 200000 µs, so each recvfrom blocks for at
            // most 200 ms.
            setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, new long[] { 0, 200000 }, 16);
        }

        /// <summary>
        /// Swaps the two low bytes to turn a 16-bit host value into network order on a
        /// little-endian host. For example, 0x0800 gives ((0x00) &lt;&lt; 8) | 0x08 = 0x0008.
        /// </summary>
        static int IPAddressOrder(int value)
        {
            return ((value & 0xff) << 8) | ((value >> 8) & 0xff);
        }

        public void Send(byte[] packet)
        {
            // The return value is ignored, so a failed send shows up only as a missing reply in
            // Receive.
            sendto(fd, packet, packet.Length, 0, address, address.Length);
        }

        /// <summary>The next packet that came in (not one sent from here), or null after 200 ms.</summary>
        public byte[] Receive()
        {
            // 2048 bytes is enough for one IP packet at the usual 1500-byte MTU. A longer packet
            // would be cut off.
            byte[] buffer = new byte[2048];
            byte[] from = new byte[20];
            while (true)
            {
                // The length is reset on every pass because recvfrom overwrites it with the size
                // of the returned address.
                int length = from.Length;
                int n = recvfrom(fd, buffer, buffer.Length, 0, from, ref length);
                // A timeout makes recvfrom return -1, which ends the wait with null rather than an
                // exception.
                if (n <= 0)
                {
                    return null;
                }
                // Byte 10 of the returned sockaddr_ll is the packet type. The socket also sees its
                // own outgoing packets, and these are skipped so that only incoming ones are
                // returned.
                if (from[10] != PACKET_OUTGOING)
                {
                    // Trims the buffer to the bytes actually received.
                    Array.Resize(ref buffer, n);
                    return buffer;
                }
            }
        }

        /// <summary>An IPv4 ICMP echo request with size bytes of payload.</summary>
        public static byte[] EchoRequest(ushort sequence, int size)
        {
            // The packet is a 20-byte IPv4 header plus an 8-byte ICMP header plus the payload, so
            // a size of 1400 gives 1428 bytes.
            byte[] packet = new byte[28 + size];
            // Sets version 4 with a five-word header, which means no options.
            packet[0] = 0x45;
            // The total length is stored big-endian. For 1428 this is bytes 0x05 and 0x94.
            packet[2] = (byte)(packet.Length >> 8);
            packet[3] = (byte)packet.Length;
            // Sets a TTL of 64 and protocol 1, which is ICMP.
            packet[8] = 64;
            packet[9] = 1;
            // The source and destination addresses occupy offsets 12 to 19.
            new byte[] { 127, 77, 0, 1, 127, 77, 0, 2 }.CopyTo(packet, 12);
            // The header checksum at offset 10 is computed while that field is still zero, as the
            // checksum requires.
            Checksum(packet, 0, 20, 10);
            // ICMP type 8 is an echo request. The code, the identifier and the payload stay zero,
            // and the sequence number goes at offsets 26 and 27.
            packet[20] = 8;
            packet[26] = (byte)(sequence >> 8);
            packet[27] = (byte)sequence;
            // The ICMP checksum covers the ICMP header and the payload, and it is stored at offset
            // 22.
            Checksum(packet, 20, packet.Length - 20, 22);
            return packet;
        }

        /// <summary>
        /// Computes the internet checksum over data[start, start+length) and writes it big-endian
        /// at the position at.
        /// </summary>
        static void Checksum(byte[] data, int start, int length, int at)
        {
            uint sum = 0;
            for (int i = start; i < start + length; i += 2)
            {
                // Adds 16-bit big-endian words. An odd final byte is padded with a zero low byte.
                sum += (uint)(data[i] << 8 | (i + 1 < start + length ? data[i + 1] : 0));
            }
            // Folds the carries back in until the sum fits in 16 bits. For example, 0x2_FFFE
            // becomes 0xFFFE + 2 = 0x1_0000, and then 0x0001.
            while (sum >> 16 != 0)
            {
                sum = (sum & 0xffff) + (sum >> 16);
            }
            // Stores the ones' complement of the folded sum.
            data[at] = (byte)(~sum >> 8);
            data[at + 1] = (byte)~sum;
        }

        public void Dispose()
        {
            // The descriptor is closed once. The object must not be used after Dispose.
            close(fd);
        }
    }
}
