// Stands in for the ASCOM Platform (outside code that can't be had on these machines):
// the ASCOM exception types, written from what the driver in this repo throws and catches.
using System;

namespace ASCOM
{
    /// <summary>
    /// Base of every error a driver reports to its client.
    /// </summary>
    public class DriverException : Exception
    {
        /// <summary>
        /// Creates the exception with the given message.
        /// </summary>
        public DriverException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The operation needs a connected device.
    /// </summary>
    public class NotConnectedException : DriverException
    {
        /// <summary>
        /// Creates the exception with a standard message.
        /// </summary>
        public NotConnectedException() : base("The device is not connected")
        {
        }
    }

    /// <summary>
    /// A value given to a property or method is out of range or not valid.
    /// </summary>
    public class InvalidValueException : DriverException
    {
        /// <summary>
        /// Creates the exception with a standard message.
        /// </summary>
        public InvalidValueException() : base("Invalid value")
        {
        }

        /// <summary>
        /// Creates the exception with the given message.
        /// </summary>
        public InvalidValueException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// A value was read before it was set.
    /// </summary>
    public class ValueNotSetException : DriverException
    {
        /// <summary>
        /// Creates the exception with a standard message.
        /// </summary>
        public ValueNotSetException() : base("Value not set")
        {
        }

        /// <summary>
        /// Creates the exception naming the value that was not set.
        /// </summary>
        public ValueNotSetException(string propertyOrMethod) : base(propertyOrMethod + ": value not set")
        {
        }
    }

    /// <summary>
    /// The operation is not allowed while the mount is parked.
    /// </summary>
    public class ParkedException : DriverException
    {
        /// <summary>
        /// Creates the exception with a standard message.
        /// </summary>
        public ParkedException() : base("The mount is parked")
        {
        }
    }

    /// <summary>
    /// The operation is not allowed in the device's present state.
    /// </summary>
    public class InvalidOperationException : DriverException
    {
        /// <summary>
        /// Creates the exception with a standard message.
        /// </summary>
        public InvalidOperationException() : base("Invalid operation")
        {
        }

        /// <summary>
        /// Creates the exception with the given message.
        /// </summary>
        public InvalidOperationException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The driver does not implement the named method.
    /// </summary>
    public class MethodNotImplementedException : DriverException
    {
        /// <summary>
        /// Creates the exception naming the method.
        /// </summary>
        public MethodNotImplementedException(string method) : base("Method " + method + " is not implemented in this driver")
        {
        }
    }

    /// <summary>
    /// The driver does not implement the named property.
    /// </summary>
    public class PropertyNotImplementedException : DriverException
    {
        /// <summary>
        /// Creates the exception naming the property.
        /// </summary>
        public PropertyNotImplementedException(string property) : base("Property " + property + " is not implemented in this driver")
        {
        }
    }

    /// <summary>
    /// The driver does not implement the named action.
    /// </summary>
    public class ActionNotImplementedException : DriverException
    {
        /// <summary>
        /// Creates the exception naming the action.
        /// </summary>
        public ActionNotImplementedException(string action) : base("Action " + action + " is not implemented in this driver")
        {
        }
    }
}
