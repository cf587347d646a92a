/*
 * Defines OBEX request opcodes and response codes as single bytes, where the high bit 0x80 marks a
 * final packet.
 */
using Zentevik.LanmeBex.DataSDK.Net;

namespace Zentevik.LanmeBex.DataSDK.Obex
{
    internal enum ObexOpCode : byte
    {
        /// <summary>
        /// Connect, Disconnect and SetPath exist only as final codes, so their high bit is set.
        /// </summary>
        Connect = 0x80,
        Disconnect = 0x81,
        /// <summary>
        /// Put and Get omit the high bit for a non-final packet and set it on the last, e.g. 0x02 |
        /// 0x80 = 0x82.
        /// </summary>
        Put = 0x02,
        Put_F = 0x82,
        Get = 0x03,
        Get_F = 0x83,
        SetPath = 0x85,

        Abort = 0xFF,
    }

    internal enum ResponseCode : byte
    {
        /// <summary>
        /// Responses always carry the high bit; each trailing comment gives the value without it,
        /// e.g. 0xA0 - 0x80 = 0x20.
        /// </summary>
        Continue = 0x90, // 0x10
        SwitchingProtocol = 0x91,

        OK = 0xA0,   // 0x20
        Created = 0xA1,
        Accepted = 0xA2,
        NoAuthoritativeInformation = 0xA3,
        NoContent = 0xA4,
        ResetContent = 0xA5,
        PartialContent = 0xA6,

        MultipleChoices = 0xB0, // 0x30
        MovedPermanently = 0xB1,
        MovedTemporarily = 0xB2,
        SeeOther = 0xB3,
        NotModified = 0xB4,
        UseProxy = 0xB5,

        BadRequest = 0xC0, // 0x40
        Unauthorized = 0xC1,
        PaymentRequired = 0xC2,
        Forbidden = 0xC3,
        NotFound = 0xC4,
        MethodNotAllowed = 0xC5,
        NotAcceptable = 0xC6,
        ProxyAuthenticationRequired = 0xC7,
        RequestTimeOut = 0xC8,
        Conflict = 0xC9,
        Gone = 0xCA,
        LengthRequired = 0xCB,
        PreconditionFailed = 0xCC,
        RequestedEntityTooLarge = 0xCD,
        RequestURLTooLarge = 0xCE,
        UnsupportedMediaType = 0xCF,

        InternalServerError = 0xD0, // 0x50
        NotImplemented = 0xD1,
        BadGateway = 0xD2,
        ServiceUnavailable = 0xD3,
        GatewayTimeout = 0xD4,
        VersionNotSupported = 0xD5,

        DatabaseFull = 0xE0, // 0x60
        DatabaseLocked = 0xE1,
    }
}
