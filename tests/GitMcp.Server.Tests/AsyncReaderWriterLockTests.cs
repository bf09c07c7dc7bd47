/*
 * Checks the queueing rules of AsyncReaderWriterLock: a waiting writer holds back readers that
 * arrive after it, and a writer whose wait is cancelled must not keep those readers blocked.
 */
using GitMcp.Server.Git;

namespace GitMcp.Server.Tests;

public class AsyncReaderWriterLockTests
{
    [Fact]
    public async Task A_queued_writer_holds_back_new_readers_until_it_has_run()
    {
        var gate = new AsyncReaderWriterLock();
        var reader = await gate.ReadAsync();
        var writer = gate.WriteAsync();
        var laterReader = gate.ReadAsync();
        Assert.False(writer.IsCompleted);
        Assert.False(laterReader.IsCompleted);

        // Releasing the only reader should let the queued writer in, and only the writer's release
        // frees the later reader.
        reader.Dispose();
        (await writer).Dispose();
        (await laterReader).Dispose();
        Assert.Equal(0, gate.ActiveReaders);
        Assert.False(gate.WriterActive);
    }

    [Fact]
    public async Task A_cancelled_wait_lets_the_queue_go_on()
    {
        var gate = new AsyncReaderWriterLock();
        var reader = await gate.ReadAsync();
        using var cancel = new CancellationTokenSource();
        var writer = gate.WriteAsync(cancel.Token);
        var laterReader = gate.ReadAsync();

        // The first reader still holds the lock here, so the later reader can finish only if
        // cancelling the writer takes it out of the queue.
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => writer);
        (await laterReader).Dispose();
        reader.Dispose();
        Assert.False(gate.WriterActive);
    }
}
