namespace CytaNia.Engine.Models;

/// <summary>The model is not available.</summary>
public sealed class ModelUnavailableException : IOException
{
    /// <summary>
    /// Derives from IOException, so code that catches IOException also catches this.
    /// </summary>
    public ModelUnavailableException(string message) : base(message)
    {
    }
}

/// <summary>A model file failed an integrity check.</summary>
public sealed class ModelIntegrityException : IOException
{
    public ModelIntegrityException(string message) : base(message)
    {
    }
}
