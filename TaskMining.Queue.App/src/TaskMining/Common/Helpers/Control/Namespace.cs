// QueueApplicationContext imports this namespace, which has no types bound in 007; declared here so the using resolves.
namespace TaskMining.Common.Helpers.Control
{
}
