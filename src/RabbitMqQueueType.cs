/*
 * Kinds a RabbitMQ queue can be declared as: classic or quorum.
 */
namespace Fake.EventBus.RabbitMQ;

public enum RabbitMqQueueType
{
    Classic,
    Quorum
}
