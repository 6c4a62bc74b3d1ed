namespace PELDATIX
{
    /// <summary>
    /// 错误码: the library's own negative codes, returned from its int methods and carried in
    /// JYDriverException.
    /// </summary>
    public static class JYErrorCode
    {
        public const int NoError = 0;
        public const int ErrorParam = -1;
        public const int CannotCall = -2;
        public const int UserBufferError = -3;
        public const int HardwareResourceReserved = -5;
    }
}
