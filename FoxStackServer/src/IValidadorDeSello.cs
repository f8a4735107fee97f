// Contrato del validador de sello para foxstack.

namespace FoxStack.Server
{
    // Validador de sello. Es el contrato, no la implementacion.
    public interface IValidadorDeSello
    {
        /// <summary>
        /// Callers rely only on this contract. The argument is the token text to validate.
        /// </summary>
        SelloLeido Validar(string jwt);
    }
}
