/*
 * SFTP packet types (draft-ietf-secsh-filexfer-02 to -05): requests and replies.
 */
namespace dalvino
{
    /// <summary>
    /// Values are single bytes so a cast gives the packet type byte directly; requests run from 1
    /// to 20, replies from 101 to 105.
    /// </summary>
    internal enum SftpPacketType : byte
    {
        Init = 1,
        Version = 2,
        Open = 3,
        Close = 4,
        Read = 5,
        Write = 6,
        LStat = 7,
        FStat = 8,
        SetStat = 9,
        FSetStat = 10,
        OpenDir = 11,
        ReadDir = 12,
        Remove = 13,
        MkDir = 14,
        RmDir = 15,
        RealPath = 16,
        Stat = 17,
        Rename = 18,
        ReadLink = 19,
        Symlink = 20,
        Status = 101,
        Handle = 102,
        Data = 103,
        Name = 104,
        Attrs = 105,
        /// <summary>
        /// Extended and ExtendedReply carry vendor extension requests and their answers, such as
        /// the check-file reply.
        /// </summary>
        Extended = 200,
        ExtendedReply = 201,
    }
}
