/*
 * Exception that carries only a text description, which is passed straight to the base Exception.
 */
using System;

namespace ClipperLib
{
  class ClipperException : System.Exception
  {
    public ClipperException(string description) : base(description) {}
  }
} //end ClipperLib namespace
