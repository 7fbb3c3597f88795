/*
 * Event data that carries a single float, read by the volume slider handlers.
 */
using System;
using Microsoft.Xna.Framework;

namespace sydedor.geoGineLE
{
	public class FloatEventArgs : EventArgs
	{
		float value;

		public FloatEventArgs(float value)
		{
			this.value = value;
		}

		public float Value
		{
			get { return value; }
		}
	}
}
