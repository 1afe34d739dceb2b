/*
 * Defines the receiving side of message queues. Queue code calls a non-generic base with raw text,
 * and a typed subclass turns that text into a T, validates it and hands it to ExecuteAsync.
 * Subclasses implement ExecuteAsync and may override Validate. Every receive is timed and logged
 * through LogConsumerMessage, even when handling throws.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Melnoren.Apis.Messages
{
    /// <summary>
    /// MelnorenConsumer
    /// implementasi umum tempat queue memasukkan modelnya 
    /// </summary>
    public abstract class MelnorenConsumer
    {
        /// <summary>
        /// ReceiveAsync
        /// dalam tahap perkembangan 
        /// </summary>
        /// <param name="queue"></param>
        /// <param name="text"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        internal abstract Task ReceiveAsync(string queue, string text, CancellationToken token);
    }

    /// <summary>
    /// MelnorenConsumer
    /// implementasi umum tempat queue memasukkan modelnya 
    /// </summary>
    public abstract class MelnorenConsumer<T> : MelnorenConsumer where T : class
    {
        #region Readonly 

        /// <summary>
        /// Used only to record each received message together with its handling time.
        /// </summary>
        private readonly ILogger<MelnorenConsumer<T>> _logger;
    
        #endregion
    
        #region FieldConstructor 
        
        /// <summary>
        /// MelnorenConsumer
        /// kita masukkan service providernya di sini 
        /// </summary>
        /// <param name="provider"></param>
        /// <param name="logger"></param>
        protected MelnorenConsumer(IServiceProvider provider, ILogger<MelnorenConsumer<T>> logger)
        {
            _logger = logger;
        }
        
        #endregion

        #region IMPLEMENTASI
        
        /// <summary>
        /// ReceiveAsync
        /// di gunakan oleh queue untuk menrima jenis pesannya 
        /// </summary>
        /// <param name="queue"></param>
        /// <param name="text"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        internal override async Task ReceiveAsync(string queue, string text, CancellationToken token)
        {
            // The timing covers conversion, validation and execution together.
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            
            try
            {
                // This only matches when T is string. In that case the raw text is passed on
                // as-is, with no JSON parsing.
                if (text is T value)
                {
                    if (await Validate(value))
                    {
                        await ExecuteAsync(queue, value, token);
                    }
                }
                else
                {
                    // For any other T the text is JSON-deserialized. Text of null yields null and
                    // the message is dropped without error. Malformed JSON throws out of this
                    // method after the finally block has logged it.
                    var convert = JsonConvert.DeserializeObject<T>(text);
                    if (convert is not null)
                    {
                        // A false result from Validate skips ExecuteAsync without raising any
                        // error.
                        if (await Validate(convert))
                        {
                            await ExecuteAsync(queue, convert, token);
                        }
                    }
                }
            }
            finally
            {
                stopWatch.Stop();
                
                // The log call sits in finally, so failed and skipped messages are logged too,
                // each with its elapsed milliseconds.
                await _logger.LogConsumerMessage(queue, text, stopWatch.ElapsedMilliseconds);
            }
        }
        #endregion

        #region ABSTRACT
        
        /// <summary>
        /// Called only with a value that is non-null after conversion and has passed Validate.
        /// </summary>
        public abstract Task ExecuteAsync(string queue, T value, CancellationToken token);
        
        #endregion

        #region VIRTUAL 
        
        /// <summary>
        /// Validate
        /// sebagai default method jika ingin menambahkan logika validasi ke dalam method consumer
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public virtual ValueTask<bool> Validate(T value)
        {
            // The default accepts any non-null value. Both callers already ensure this, so it
            // returns true unless overridden.
            return ValueTask.FromResult(value is not null);
        }
        #endregion
    }
}
