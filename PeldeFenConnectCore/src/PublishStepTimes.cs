using System;
using System.Globalization;
using System.Linq;

namespace PeldeFen.Connect.Core
{
    // Houdt per stap van een publicatie bij hoeveel seconden eraan besteed is.
    public sealed class PublishStepTimes
    {
        public static readonly string[] Names = { "exporteren", "inpakken", "uploaden", "verwerken" };

        private readonly Func<DateTime> _clock;
        /// <summary>
        /// One slot per entry in Names; a step's slot is at index step − 1.
        /// </summary>
        private readonly double[] _seconds = new double[Names.Length];
        private int _current;
        private DateTime _since;

        public PublishStepTimes(Func<DateTime> clock = null)
        {
            _clock = clock ?? (() => DateTime.UtcNow);
        }

        public int Current { get { return _current; } }

        // Sluit de lopende stap af en begint aan `step`; geeft de vorige stap terug (0 als er
        // nog geen was).
        public int Enter(int step)
        {
            int previous = _current;
            Close();
            // Steps outside the range are clamped, so 0 becomes 1 and 7 becomes 4. Entering the
            // current step again adds to the same slot.
            _current = Math.Max(1, Math.Min(step, _seconds.Length));
            _since = _clock();
            return previous;
        }

        private void Close()
        {
            if (_current == 0)
                return;
            // A negative span, from a clock that moved backwards, counts as zero.
            _seconds[_current - 1] += Math.Max(0, (_clock() - _since).TotalSeconds);
            _since = _clock();
        }

        // De tijden tot en met de lopende stap, afgerond op een tiende seconde.
        public double[] Snapshot()
        {
            // Before any step this returns one slot of 0. Only a copy is changed, so taking a
            // snapshot does not affect the stored times.
            double[] seconds = _seconds.Take(Math.Max(_current, 1)).ToArray();
            if (_current > 0)
                seconds[_current - 1] += Math.Max(0, (_clock() - _since).TotalSeconds);
            return seconds.Select(x => Math.Round(x, 1)).ToArray();
        }

        public string Text()
        {
            double[] seconds = Snapshot();
            return string.Join(", ", seconds.Select((x, i) =>
                Names[i] + " " + Math.Round(x).ToString(CultureInfo.InvariantCulture) + " s"));
        }
    }
}
