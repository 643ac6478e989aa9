/*
 * Contract for acknowledging a message with any number of arguments.
 */
using UnityEngine;

public interface IOAcknowledge
{
	void ack(params object[] args);
}
