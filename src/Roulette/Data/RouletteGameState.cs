/*
 * Holds the client-side state of one roulette session: the chips on the board, an undo stack, a
 * saved copy of the previous spin's bets, the player's balance and running session totals. The
 * betting methods find bets by comparing GetPositionKey strings, and AddBet merges a new bet into
 * any existing bet with the same key. Each method that changes the bets recomputes totalBetAmount
 * before it returns. SaveLastSpinBets copies currentBets, so it must run while they still hold the
 * spin's bets, or RepeatLastBets has nothing to restore.
 */
using System;
using System.Collections.Generic;

namespace LorlaVo.Roulette.Data
{
    [Serializable]
    public class RouletteGameState
    {
        public string sessionId;
        public string tableId;
        public string tableName;
        public string stakeLevel;
        
        // Balance
        public long playerBalance;
        
        // Betting State
        public List<RouletteBet> currentBets = new List<RouletteBet>();
        /// <summary>
        /// Each entry records a single placement rather than a position's total, so undo steps back
        /// one chip at a time.
        /// </summary>
        public List<BetHistoryEntry> betHistory = new List<BetHistoryEntry>(); // For undo
        public List<RouletteBet> lastSpinBets = new List<RouletteBet>(); // For repeat bets
        public int selectedChipValue;
        /// <summary>
        /// Equals the sum of amounts in currentBets. Only RecalculateTotalBet, ClearBets and Reset
        /// write it.
        /// </summary>
        public long totalBetAmount = 0;
        
        // Last Spin Result
        public RouletteSpinResult lastResult;
        
        // Game Stats
        public int totalSpins = 0;
        public long totalWagered = 0;
        public long totalWon = 0;
        /// <summary>
        /// Derived as totalWon minus totalWagered, not summed from each result's own netResult.
        /// </summary>
        public long netResult = 0;
        
        /// <summary>
        /// Add a bet to the current bets list
        /// </summary>
        public void AddBet(RouletteBet bet)
        {
            string positionKey = bet.GetPositionKey();
            
            // Check if bet already exists at this position
            var existingBet = currentBets.Find(b => b.GetPositionKey() == positionKey);
            
            // Stacking onto an existing position keeps one bet per key: placing 5 then 10 on the
            // same key leaves a single bet of 15.
            if (existingBet != null)
            {
                existingBet.amount += bet.amount;
            }
            else
            {
                currentBets.Add(bet);
            }
            
            // Add to history for undo
            betHistory.Add(new BetHistoryEntry 
            { 
                positionKey = positionKey, 
                amount = bet.amount,
                bet = new RouletteBet { type = bet.type, numbers = (int[])bet.numbers?.Clone(), column = bet.column, dozen = bet.dozen, amount = bet.amount, boardPosition = bet.boardPosition }
            });
            
            // The history entry stores this call's amount, not the merged total, so undoing the 10
            // in the example above leaves 5 on the board.
            RecalculateTotalBet();
        }
        
        /// <summary>
        /// Remove a bet from the current bets list
        /// </summary>
        public bool RemoveBet(RouletteBet bet)
        {
            string positionKey = bet.GetPositionKey();
            var existingBet = currentBets.Find(b => b.GetPositionKey() == positionKey);
            
            if (existingBet != null)
            {
                existingBet.amount -= bet.amount;
                // A bet that drops to zero or below is removed rather than left on the board with
                // no value. This method does not touch betHistory.
                if (existingBet.amount <= 0)
                {
                    currentBets.Remove(existingBet);
                }
                RecalculateTotalBet();
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Remove a chip from a position
        /// </summary>
        public bool RemoveChipFromPosition(string positionKey, int chipValue)
        {
            var existingBet = currentBets.Find(b => b.GetPositionKey() == positionKey);
            
            // Refuses to go below zero: with 5 on a position, removing a 10 chip returns false and
            // changes nothing.
            if (existingBet != null && existingBet.amount >= chipValue)
            {
                existingBet.amount -= chipValue;
                if (existingBet.amount <= 0)
                {
                    currentBets.Remove(existingBet);
                }
                RecalculateTotalBet();
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Clear all current bets
        /// </summary>
        public void ClearBets()
        {
            currentBets.Clear();
            // Clearing the history too means a cleared board cannot be restored through
            // UndoLastBet.
            betHistory.Clear();
            totalBetAmount = 0;
        }
        
        /// <summary>
        /// Undo the last bet placement
        /// </summary>
        public BetHistoryEntry UndoLastBet()
        {
            if (betHistory.Count == 0)
                return null;
            
            var lastEntry = betHistory[betHistory.Count - 1];
            betHistory.RemoveAt(betHistory.Count - 1);
            
            // Two placements of 5 on one key give a bet of 10 and two history entries. The first
            // undo leaves 5, and the second removes the bet. If no bet matches the key, only the
            // history entry is dropped.
            var existingBet = currentBets.Find(b => b.GetPositionKey() == lastEntry.positionKey);
            if (existingBet != null)
            {
                existingBet.amount -= lastEntry.amount;
                if (existingBet.amount <= 0)
                {
                    currentBets.Remove(existingBet);
                }
            }
            
            RecalculateTotalBet();
            return lastEntry;
        }
        
        /// <summary>
        /// Check if undo is possible
        /// </summary>
        public bool HasBetsToUndo()
        {
            return betHistory.Count > 0;
        }
        
        /// <summary>
        /// Save current bets for repeat betting
        /// </summary>
        public void SaveLastSpinBets()
        {
            lastSpinBets.Clear();
            foreach (var bet in currentBets)
            {
                // Copies each bet and clones its numbers array, so later edits to currentBets do
                // not change the saved set.
                lastSpinBets.Add(new RouletteBet
                {
                    type = bet.type,
                    numbers = (int[])bet.numbers?.Clone(),
                    column = bet.column,
                    dozen = bet.dozen,
                    amount = bet.amount,
                    boardPosition = bet.boardPosition
                });
            }
        }
        
        /// <summary>
        /// Repeat last spin's bets
        /// </summary>
        public bool RepeatLastBets()
        {
            if (lastSpinBets.Count == 0)
                return false;
            
            // Replaces the board instead of adding to it, and discards any undo history built
            // before the repeat.
            ClearBets();
            
            foreach (var bet in lastSpinBets)
            {
                var newBet = new RouletteBet
                {
                    type = bet.type,
                    numbers = (int[])bet.numbers?.Clone(),
                    column = bet.column,
                    dozen = bet.dozen,
                    amount = bet.amount,
                    boardPosition = bet.boardPosition
                };
                
                // Added directly rather than through AddBet, so no merging happens. Each restored
                // bet still gets its own history entry and can be undone on its own.
                currentBets.Add(newBet);
                betHistory.Add(new BetHistoryEntry
                {
                    positionKey = newBet.GetPositionKey(),
                    amount = newBet.amount,
                    bet = new RouletteBet { type = newBet.type, numbers = (int[])newBet.numbers?.Clone(), column = newBet.column, dozen = newBet.dozen, amount = newBet.amount, boardPosition = newBet.boardPosition }
                });
            }
            
            RecalculateTotalBet();
            return true;
        }
        
        /// <summary>
        /// Recalculate total bet amount from current bets
        /// </summary>
        private void RecalculateTotalBet()
        {
            // Rebuilt from scratch rather than adjusted step by step, so it cannot drift from the
            // list after merges or removals.
            totalBetAmount = 0;
            foreach (var bet in currentBets)
            {
                totalBetAmount += bet.amount;
            }
        }
        
        /// <summary>
        /// Update game statistics after a spin
        /// </summary>
        public void UpdateStatistics(RouletteSpinResult result)
        {
            totalSpins++;
            totalWagered += result.totalBet;
            totalWon += result.totalPayout;
            // With 100 wagered and 70 won over the session, netResult becomes -30. Current bets
            // are left as they are.
            netResult = totalWon - totalWagered;
            lastResult = result;
        }
        
        /// <summary>
        /// Get bet at specific position
        /// </summary>
        public RouletteBet GetBetAtPosition(string positionKey)
        {
            return currentBets.Find(b => b.GetPositionKey() == positionKey);
        }
        
        /// <summary>
        /// Check if player can afford a bet
        /// </summary>
        public bool CanAffordBet(long amount)
        {
            // Checks the proposed stake against the balance minus chips already on the board,
            // since nothing here deducts bets from playerBalance. For example, with a balance of
            // 100 and 90 staked, an amount of 10 passes and 20 fails.
            return (totalBetAmount + amount) <= playerBalance;
        }
        
        /// <summary>
        /// Get total of last spin's bets
        /// </summary>
        public long GetLastSpinBetsTotal()
        {
            long total = 0;
            foreach (var bet in lastSpinBets)
            {
                total += bet.amount;
            }
            return total;
        }
        
        /// <summary>
        /// Reset game state for new session
        /// </summary>
        public void Reset()
        {
            // Table fields, playerBalance and selectedChipValue keep their values, so a new
            // session starts at the same table with the same balance.
            sessionId = null;
            currentBets.Clear();
            lastSpinBets.Clear();
            lastResult = null;
            totalBetAmount = 0;
            totalSpins = 0;
            totalWagered = 0;
            totalWon = 0;
            netResult = 0;
        }
    }
}
