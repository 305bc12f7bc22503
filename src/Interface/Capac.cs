using CapacPackage.Calculator;
using CapacPackage.Model;
using System;
using System.Threading.Tasks;

namespace CapacPackage.Interface
{
    public class Capac : ICapac, IDisposable
    {
        private readonly CapacityCalculator _calculator;
        private bool disposed;
        private System.Threading.CancellationTokenSource _cancelationTokenSource;

        public Capac(CapacityDto capacityDto)
        {
            // paraneter constructor if you pass in the values as Capacity DTO
            _calculator = new CapacityCalculator(capacityDto);
            _cancelationTokenSource = new System.Threading.CancellationTokenSource();
        }

        public Capac()
        {
            // always use a no parameter constructor if you configure your project
            _calculator = new CapacityCalculator();
            _cancelationTokenSource = new System.Threading.CancellationTokenSource();
        }

        /// <summary>
        /// Assign all vaules needed to build the capacity and phase information needed to run calculations
        /// </summary>
        public bool Configure(CapacDateInformation capacities, Phase project)
        {
            _calculator.Configure(capacities, project);

            return true;
        }


        /// <summary>
        /// this run the calculations to calculate the capacity over the dates provided in the configuration
        /// </summary>
        public bool Calculate(int transportDays = 2, bool ignoreMeterialAvailability = false, bool ignoreDesignAvailability = false)
        {
              // Returns before the calculation finishes, so true only means the work was queued.
              // If the token is already cancelled, the work never starts. Calling this after
              // Dispose throws ObjectDisposedException when the token is read.
              // An exception in the run ends its task instead of the process.
              Task.Run(() =>
                  {
                    return _calculator.CalculateAsync(_cancelationTokenSource.Token, transportDays, ignoreMeterialAvailability, ignoreDesignAvailability);
                }, _cancelationTokenSource.Token);
         

            return true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls do nothing.
            if (!disposed)
            {
                if (disposing)
                {
                    // Cancel runs before Dispose so background work sees the cancellation, because
                    // Cancel on a disposed source throws. The finalizer path skips it.
                    _cancelationTokenSource.Cancel();
                }

                _cancelationTokenSource.Dispose();

                disposed = true;
            }
        }

        ~Capac()
        {
            Dispose(false);
        }
    }
}
