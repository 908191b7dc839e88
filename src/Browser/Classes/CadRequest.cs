/*
 * Carries one request read from the named pipe: its id, a target and type that select the action,
 * and the raw request data.
 */
using System;

namespace Browser.Classes
{
    class CadRequest
    {
        public Guid Id { get;  }
        public CadRequestTarget Target { get; }
        public CadRequestType Type { get; }
        public string RequestString { get; }
        public CadRequest(Guid id, CadRequestTarget target, CadRequestType type, string requestString)
        { 
            Id = id;
            Target = target;
            Type = type;
            RequestString = requestString;
        }
    }
}
