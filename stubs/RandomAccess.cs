// Stand-in for File.OpenHandle and System.IO.RandomAccess of newer .NET, which net48 lacks and no served
// package gives: the handle is a FileStream, and each write takes it alone, so that one part's seek never
// interleaves with another part's write.
internal static class RandomAccess
{
    extension(File)
    {
        public static FileStream OpenHandle(string path, FileMode mode, FileAccess access, FileShare share, FileOptions options) =>
            new(path, mode, access, share, 4096, options);
    }

    public static void SetLength(FileStream handle, long length) => handle.SetLength(length);

    public static Task WriteAsync(FileStream handle, ReadOnlyMemory<byte> buffer, long offset)
    {
        lock (handle)
        {
            handle.Position = offset;
            handle.Write(buffer.Span);
        }
        return Task.CompletedTask;
    }
}
