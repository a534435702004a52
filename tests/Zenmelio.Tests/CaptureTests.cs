using Zenmelio.Capture;

namespace Zenmelio.Tests;

public class CaptureTests
{
    [Fact]
    public void CaptureFileGivesBackMessagesAndConnectionEventsInOrder()
    {
        var path = Path.GetTempFileName();
        var time = new DateTime(2026, 12, 1, 10, 0, 0);
        using (var writer = new CaptureFileWriter(path))
        {
            writer.Write(new ConnectionEvent(time, "127.0.0.1:7770#5000", ConnectionChange.Accepted));
            writer.Write(new TransportMessage(time.AddSeconds(1), Direction.Inbound, "127.0.0.1:7770#5000", Delivery.ReliableOrdered, 0, [1, 2, 3]));
            writer.Write(new ConnectionEvent(time.AddSeconds(2), "127.0.0.1:7770#5000", ConnectionChange.Closed));
        }

        var records = CaptureFileWriter.Read(path).ToList();

        Assert.Equal(3, records.Count);
        Assert.Equal(new ConnectionEvent(time, "127.0.0.1:7770#5000", ConnectionChange.Accepted), records[0]);
        var message = Assert.IsType<TransportMessage>(records[1]);
        Assert.Equal((time.AddSeconds(1), Direction.Inbound, Delivery.ReliableOrdered),
            (message.Time, message.Direction, message.Delivery));
        Assert.Equal([1, 2, 3], message.Payload);
        Assert.Equal(ConnectionChange.Closed, Assert.IsType<ConnectionEvent>(records[2]).Change);
    }
}
