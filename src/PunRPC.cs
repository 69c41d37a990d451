/*
 * Empty attribute that carries no data and serves as a marker.
 */
using System;

public class PunRPC : Attribute
{
}
