using System.Collections.Generic;

namespace DDEngine
{
    /// <summary>
    /// Queue of cache file paths waiting to be sent to SQL
    /// </summary>
    public class WaitingQueue<T> : Queue<T>
    {
    }
}
