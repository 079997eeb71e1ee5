/*
 * Buffers messages from any thread and writes them to the console in arrival order on Flush; both
 * calls share one lock and swallow exceptions.
 */
using System;
using System.Collections.Generic;

using Solrovia.Peripheral.FctApplication;

namespace Solrovia.Peripheral.FctApplication {
	class PendingMessageDisplayQueue {
		readonly List<String> pendingMessageDisplayQueue = new List<String>(20);

		internal void Add(String message) {
			try {
				lock (pendingMessageDisplayQueue) {
					pendingMessageDisplayQueue.Add(message);
				}
			}
			catch {
				// This action must never fail.
			}
		}

		internal void Flush() {
			try {
				lock (pendingMessageDisplayQueue) {
					foreach (String s in pendingMessageDisplayQueue) {
						Console.WriteLine(s);
					}

					// Cleared while the lock is still held, so no message added by another thread
					// can slip in unprinted between writing and clearing.
					pendingMessageDisplayQueue.Clear();
				}
			}
			catch {
				// This action must never fail.
			}
		}
	}
}
