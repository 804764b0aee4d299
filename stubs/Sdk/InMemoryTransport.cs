// Stand-in: an in-memory message transport for DotNetCore.CAP (no CAP transport package is served).
// Messages sent reach the consumer clients of this process that subscribed to their name.
using System.Collections.Concurrent;
using System.Threading.Channels;
using DotNetCore.CAP;
using DotNetCore.CAP.Messages;
using DotNetCore.CAP.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DotNetCore.CAP.InMemory
{
    public static class CapOptionsInMemoryExtensions
    {
        public static CapOptions UseInMemoryMessageQueue(this CapOptions options)
        {
            options.RegisterExtension(new InMemoryCapOptionsExtension());
            return options;
        }
    }

    internal sealed class InMemoryCapOptionsExtension : ICapOptionsExtension
    {
        public void AddServices(IServiceCollection services)
        {
            services.AddSingleton(new CapMessageQueueMakerService("InMemory"));
            services.AddSingleton<InMemoryQueue>();
            services.AddSingleton<ITransport, InMemoryTransport>();
            services.AddSingleton<IConsumerClientFactory, InMemoryConsumerClientFactory>();
        }
    }

    /// <summary>
    /// Subscribers by group; each group receives every message whose name it subscribed to.
    /// </summary>
    public sealed class InMemoryQueue
    {
        private readonly ConcurrentDictionary<string, InMemoryConsumerClient> _clients = new();

        internal void Register(InMemoryConsumerClient client) => _clients[client.Group] = client;

        internal void Unregister(InMemoryConsumerClient client) => _clients.TryRemove(client.Group, out _);

        internal void Send(TransportMessage message)
        {
            foreach (var client in _clients.Values)
            {
                client.Deliver(message);
            }
        }
    }

    internal sealed class InMemoryTransport(InMemoryQueue queue) : ITransport
    {
        public BrokerAddress BrokerAddress => new("InMemory", "localhost");

        public Task<OperateResult> SendAsync(TransportMessage message)
        {
            queue.Send(message);
            return Task.FromResult(OperateResult.Success);
        }
    }

    internal sealed class InMemoryConsumerClientFactory(InMemoryQueue queue) : IConsumerClientFactory
    {
        public Task<IConsumerClient> CreateAsync(string groupName, byte groupConcurrent)
        {
            return Task.FromResult<IConsumerClient>(new InMemoryConsumerClient(queue, groupName));
        }
    }

    internal sealed class InMemoryConsumerClient(InMemoryQueue queue, string group) : IConsumerClient
    {
        private readonly Channel<TransportMessage> _channel = Channel.CreateUnbounded<TransportMessage>();
        private readonly ConcurrentDictionary<string, bool> _topics = new();

        public string Group => group;

        public BrokerAddress BrokerAddress => new("InMemory", "localhost");

        public Func<TransportMessage, object, Task> OnMessageCallback { get; set; }

        public Action<LogMessageEventArgs> OnLogCallback { get; set; }

        internal void Deliver(TransportMessage message)
        {
            if (_topics.ContainsKey(message.GetName()))
            {
                _channel.Writer.TryWrite(message);
            }
        }

        public Task<ICollection<string>> FetchTopicsAsync(IEnumerable<string> topicNames)
        {
            return Task.FromResult<ICollection<string>>(topicNames.ToList());
        }

        public Task SubscribeAsync(IEnumerable<string> topics)
        {
            foreach (var topic in topics)
            {
                _topics[topic] = true;
            }
            queue.Register(this);
            return Task.CompletedTask;
        }

        public async Task ListeningAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var message = await _channel.Reader.ReadAsync(cancellationToken);
                await OnMessageCallback(message, null);
            }
        }

        public Task CommitAsync(object sender) => Task.CompletedTask;

        public Task RejectAsync(object sender) => Task.CompletedTask;

        public ValueTask DisposeAsync()
        {
            queue.Unregister(this);
            return ValueTask.CompletedTask;
        }
    }
}
