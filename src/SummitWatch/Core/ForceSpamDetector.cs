using System.Collections.Generic;

namespace SummitWatch.Core
{
    /// <summary>
    /// One force per frame needs an RPC per tick, so a mod that has to send a
    /// burst to overpower the game's own pushes shows up as many pushes from
    /// one sender in a short window.
    /// </summary>
    public sealed class ForceSpamDetector
    {
        private readonly int _minCount;
        private readonly double _window;
        private readonly float _weight;
        private readonly Dictionary<int, Queue<double>> _bySender = new Dictionary<int, Queue<double>>();

        public ForceSpamDetector(int minCount = 5, double windowSeconds = 2.0, float weight = 0.5f)
        { _minCount = minCount; _window = windowSeconds; _weight = weight; }

        public Hit Observe(in RpcFacts f)
        {
            // Only the two force methods count here, not Fall. Pushes on one's own character, from
            // the host, from someone holding the rescue hook, or onto a character a creature holds
            // are never counted.
            if ((f.Method != RpcMethods.Force && f.Method != RpcMethods.ForcePos)
                || !f.TargetIsCharacter || f.SenderActor == f.TargetOwnerActor
                || f.SenderIsHost || f.SenderHoldingRescueHook || f.TargetHeldByCreature) return null;
            Queue<double> q;
            if (!_bySender.TryGetValue(f.SenderActor, out q)) { q = new Queue<double>(); _bySender[f.SenderActor] = q; }
            q.Enqueue(f.Time);
            while (q.Count > 0 && f.Time - q.Peek() > _window) q.Dequeue();
            // An entry exactly one window old stays, since the drop uses a strict >. With the
            // defaults, pushes at 0, 0.5, 1, 1.5 and 2.0 s make five and fire at 2.0.
            if (q.Count < _minCount) return null;
            int n = q.Count;
            q.Clear();   // or it re-fires on every later push, forever
            // The message rounds the window to whole seconds and the detail shows it to one
            // decimal.
            return new Hit("ForceSpam", _weight,
                string.Format("shoved {0} {1} times in {2:0} s", f.TargetName, n, _window),
                string.Format("count={0} window={1:0.0}s", n, _window), f.Time);
        }
    }

    /// <summary>
    /// The ForceSpamDetector's answer. It warns after a few pushes, and by then
    /// the character has been blown off a ledge, so once a sender has tripped it
    /// every push from them is dropped for a while. The first few still land -
    /// that is the warning - and it lets them through again once they have
    /// stopped shoving for the hold time.
    /// </summary>
    public sealed class ForceShield
    {
        private readonly int _burst;
        private readonly double _window;
        private readonly double _hold;
        private readonly Dictionary<int, Queue<double>> _bySender = new Dictionary<int, Queue<double>>();
        private readonly Dictionary<int, double> _holdUntil = new Dictionary<int, double>();

        public ForceShield(int burst = 6, double windowSeconds = 1.0, double holdSeconds = 5.0)
        { _burst = burst; _window = windowSeconds; _hold = holdSeconds; }

        /// <summary>True when this push should be dropped.</summary>
        public bool Observe(in RpcFacts f, bool targetIsLocal)
        {
            if (!targetIsLocal || !RpcMethods.Shoves(f.Method) || !f.TargetIsCharacter
                || f.SenderActor == f.TargetOwnerActor || f.SenderIsHost
                || f.SenderHoldingRescueHook || f.TargetHeldByCreature) return false;
            // A push exactly at the hold's end is still dropped, as the check uses <=. Pushes
            // during a hold never reach the queue.
            double until;
            if (_holdUntil.TryGetValue(f.SenderActor, out until) && f.Time <= until)
            {
                // Every push during the hold extends it.
                _holdUntil[f.SenderActor] = f.Time + _hold;
                return true;
            }
            Queue<double> q;
            if (!_bySender.TryGetValue(f.SenderActor, out q)) { q = new Queue<double>(); _bySender[f.SenderActor] = q; }
            q.Enqueue(f.Time);
            while (q.Count > 0 && f.Time - q.Peek() > _window) q.Dequeue();
            // With the defaults the first five pushes inside one second land, and the sixth trips
            // the hold and is itself dropped.
            if (q.Count < _burst) return false;
            // Cleared so that once the hold lapses, the sender needs a whole fresh burst to trip
            // it again.
            q.Clear();
            _holdUntil[f.SenderActor] = f.Time + _hold;
            return true;
        }
    }
}
