/*
 * Thin wrappers over SmartCardApi that cast enum arguments to int, pass them through, and cast the
 * integer result back to SmartCardError. The context from EstablishContext feeds GetReaderName and
 * Connect, and the card handle from Connect feeds Transmit and Disconnect. The class holds no
 * state, so pairing and ordering these calls is the caller's job.
 */
using System;

namespace Solrovia.Peripheral.Hal.SmartCard
{
    public class SmartCard
    {
        public SmartCardError Connect(IntPtr hContext, string szReader, SmartCardShareMode dwShareMode, SmartCardProtocol dwPreferredProtocols, out IntPtr phCard, out SmartCardProtocol pdwActiveProtocol)
        {
            int proto;
            int ret = SmartCardApi.Connect(hContext, szReader, (int)dwShareMode, (int)dwPreferredProtocols, out phCard, out proto);
            pdwActiveProtocol = (SmartCardProtocol)proto;
            return (SmartCardError)ret;
        }

        #region Disconnect

        public SmartCardError Disconnect(IntPtr hCard, SmartCardReaderDisposition dwDisposition)
        {
            return (SmartCardError)SmartCardApi.Disconnect(hCard, (int)dwDisposition);
        }

        #endregion

        #region EstablishContext

        public SmartCardError EstablishContext(SmartCardScope dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext)
        {
            // Starting from IntPtr.Zero means phContext is zero if the native call leaves the
            // value untouched.
            IntPtr context = IntPtr.Zero;
            SmartCardError retVal = (SmartCardError)SmartCardApi.EstablishContext((int)dwScope, pvReserved1, pvReserved2, ref context);
            phContext = context;
            return retVal;
        }

        #endregion

        #region ReleaseContext

        public SmartCardError ReleaseContext(IntPtr hContext)
        {
            return (SmartCardError)SmartCardApi.ReleaseContext(hContext);
        }

        #endregion

        #region GetReaderName

        /// <summary>
        /// The first ListReaders call, with no buffer, reports the length in characters including
        /// the terminator. A string of that many NULs is then filled, and NULs are trimmed from
        /// both ends. readerName changes only when both calls return OK.
        /// </summary>
        public SmartCardError GetReaderName(IntPtr hContext, ref string readerName)
        {
            int readerNameCharLength = 0; // length (including the NULL)
            SmartCardError ret = (SmartCardError)SmartCardApi.ListReaders(hContext, null, null, ref readerNameCharLength);
            if (ret == SmartCardError.OK)
            {
                string buf = new string('\0', readerNameCharLength);
                uint listResult = SmartCardApi.ListReaders(hContext, null, buf, ref readerNameCharLength);
                ret = (SmartCardError)listResult;
                if (listResult == (uint)SmartCardError.OK)
                {
                    readerName = buf.Trim(new char[] { '\0' });
                }
            }
            return ret;
        }

        #endregion

        #region Transmit

        public SmartCardError Transmit(IntPtr hCard, IntPtr pioSendPci, Byte[] pbSendBuffer, IntPtr pioRecvPci, Byte[] pbRecvBuffer, out int pcbRecvLength)
        {
            // pcbRecvLength starts as the receive buffer's capacity and is passed in as
            // recvLength. On success it takes the byte count the API reports back, and on any
            // error it is 0. A null buffer is passed with length 0.
            pcbRecvLength = 0;
            if (pbRecvBuffer != null) pcbRecvLength = pbRecvBuffer.Length;
            int sendBufferLength = 0;
            if (pbSendBuffer != null) sendBufferLength = pbSendBuffer.Length;

            int recvLength = 0;
            if (pbRecvBuffer != null) recvLength = pcbRecvLength;
            int sendLength = 0;
            if (pbSendBuffer != null) sendLength = sendBufferLength;

            SmartCardError ret = (SmartCardError)SmartCardApi.Transmit(hCard, pioSendPci, pbSendBuffer, sendLength, pioRecvPci, pbRecvBuffer, ref recvLength);
            if (ret == SmartCardError.OK)
            {
                pcbRecvLength = recvLength;
            }
            else
            {
                pcbRecvLength = 0;
            }
            return ret;
        }
        #endregion
    }
}
