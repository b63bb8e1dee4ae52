/*
 * Provides one shared heartbeat message with the heartbeat flag, PROTOCAL_K1_JSON, no compression
 * or encryption and an empty body. It also offers a check that tests only a message's Flag.
 */
namespace JALROZO.K1TCP
{
    public class K1HeartbeatMsg:K1BaseMsg
    {
        private static K1HeartbeatMsg instance =new K1HeartbeatMsg();

        public static K1HeartbeatMsg getSingleton()
        {
            return instance;
        }

        public static bool IsHeartbeatMsg(K1BaseMsg msg)
        {
            if(msg.Flag== K1Util.FLAG_HEARTBEAT)
            {
                return true;
            }
            return false;
        }

        private K1HeartbeatMsg()
        {
            Protocal = K1Util.PROTOCAL_K1_JSON;
            Flag = K1Util.FLAG_HEARTBEAT;
            Compress = K1Util.COMPRESS_NONE;
            Encrypt = K1Util.ENCRYPT_NONE;
            Sequence = 0;
            Length = 0;
            RawData = new byte[0];
        }
    }
}
