/*
 * Fits a linear relation between two clocks from a bounded queue of timestamp pairs, and uses it
 * to convert a timestamp on one clock into the other. Each enqueue writes into a fixed ring
 * buffer, dropping the oldest pair when the buffer is full. It then updates running sums of
 * seconds measured from a shared base pair, refits offset and slope, and may append the sample to
 * a MATLAB or Python plot script. Dequeue removes a pair's contribution and refits. One reentrant
 * lock guards all state, so the nested calls between these methods run under the caller's hold.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using torneTec.CmnDSValueAccess.Messages;

namespace torneTec.CmnDSValueAccess
{
   
    /// <summary>
    /// Enumerates itself: GetEnumerator resets and returns this instance, so every foreach over it
    /// shares one cursor.
    /// </summary>
    public class DSCTimestampCorrection : IEnumerator {

        /// <summary>
        /// Ring buffer slots: readPos points at the oldest stored pair, and writePos at the slot
        /// the next enqueue fills.
        /// </summary>
        TimestampItem[] items;
        /// <summary>
        /// Running sums, in seconds, of each stored pair's x and y measured from offsetX0 and
        /// offsetY0. Enqueue adds to them, dequeue subtracts, and a rebase subtracts Count() times
        /// the shift.
        /// </summary>
        double sumX;
        double sumY;
        /// <summary>
        /// Fitted line y = offsetA + slopeB * x, in seconds relative to the base. It is NaN while
        /// fewer than three pairs are stored or after the fit failed.
        /// </summary>
        double offsetA;
        /// <summary>
        /// Base ticks that all sums and estimates are measured from. The first enqueue after
        /// clearData sets them, rebasing moves them forward, and they are long.MaxValue after
        /// clearData.
        /// </summary>
        long offsetX0;
        long offsetY0;
        double slopeB;

        uint fixedCapacity;
        uint readPos;
        uint writePos;
        /// <summary>
        /// Monotonic counters whose difference is Count(), which stays correct when readPos and
        /// writePos wrap around.
        /// </summary>
        ulong numReads;
        ulong numWrites;

        /// <summary>
        /// Cursor state of the built-in enumerator: the slot of the current item and how many items
        /// have been visited.
        /// </summary>
        uint readPosForEnumerator;
        uint countForEnumerator;

        /// <summary>
        /// A log file is open only between startLogging and stopLogging. logItem closes it once
        /// logDuration seconds of wall-clock time have passed since logStartTime.
        /// </summary>
        DateTime logStartTime = DateTime.MinValue;
        FileStream logFileStream;
        StreamWriter logStreamWriter;
        string logFileName;
        LoggingType logType;
        double logDuration;
        DateTime lastEnqueueTime = DateTime.MinValue;


        /// <summary>
        /// Monitor locks are reentrant, so enqueue can reach addPre, dequeue, incRead,
        /// updateOffsetAndSlope and logItem while already holding this one.
        /// </summary>
        object myLock;


        /// <summary>
        /// Rebase threshold of one hour in ticks (3.6e10). Once the oldest pair lies more than this
        /// past the base on both clocks, enqueue moves the base to that pair.
        /// </summary>
        long tLim = TimeSpan.FromSeconds(60 * 60).Ticks;


        /// <summary>
        /// Allocates length slots, each holding an item with all fields -1, so every write position
        /// has an item before enqueue sets its fields. clearData then sets the empty state.
        /// </summary>
        public DSCTimestampCorrection(uint length)
        {
            myLock = new object();

            fixedCapacity = length;
            items = new TimestampItem[length];
            for (int i = 0; i < length; i++)
            {
                items[i] = new TimestampItem(-1, -1, -1, -1.0, -1.0);
            }
            clearData();
        }

        /// <summary>
        /// Formats with ten decimals in a field at least ten wide, and turns a comma decimal
        /// separator into a period so the scripts parse the number under any culture. Example: 1.5
        /// becomes 1.5000000000.
        /// </summary>
        private static string formatDouble(double time)
        {
            return (string.Format("{0,10:f10}", time)).Replace(",", ".");
        }

        /// <summary>
        /// Starts a MATLAB/Octave script that declares empty vectors. addMFileData appends to them
        /// and addMFileFooter plots them, so the three must be written in that order.
        /// </summary>
        private static void addMFileHeader(StreamWriter sw)
        {
            sw.WriteLine("%% Timestamp logging");
            sw.WriteLine("close all;");
            sw.WriteLine("clear all;");
            sw.WriteLine("format long;");
            sw.WriteLine("x_vec=[  ];");
            sw.WriteLine("xE_vec=[  ];");
            sw.WriteLine("y_vec=[  ];");
            sw.WriteLine("yE_vec=[  ];");
            sw.WriteLine("a_vec=[  ];");
            sw.WriteLine("b_vec=[  ];");
            sw.WriteLine("latency_vec=[  ];");
            sw.WriteLine("maxerr_vec=[  ];");
            sw.Flush();
        }

        /// <summary>
        /// Plots four panels against x: x and y minus their estimates, offset, slope limited to
        /// 0.999..1.001, and latency. The error panel widens the data range by 0.0001 s on each
        /// side.
        /// </summary>
        private static void addMFileFooter(StreamWriter sw)
        {
            sw.WriteLine("figure();");
            sw.WriteLine("subplot(2,2,1);");
            sw.WriteLine("hold on;");
            sw.WriteLine("xDiff = x_vec-xE_vec;");
            sw.WriteLine("yDiff = y_vec-yE_vec;");
            sw.WriteLine("plot(x_vec,xDiff,'b+');");
            sw.WriteLine("plot(x_vec,yDiff,'r+');");
            sw.WriteLine("low  = min(min(xDiff),min(yDiff)) - 0.0001;");
            sw.WriteLine("high = max(max(xDiff),max(yDiff)) + 0.0001;");
            sw.WriteLine("ylim([low high]);");
            sw.WriteLine("grid on;");
            sw.WriteLine("xlabel('time [sec]');");
            sw.WriteLine("ylabel('[sec]');");
            sw.WriteLine("legend('x-xEstim','y-yEstim');");
            sw.WriteLine("");
            sw.WriteLine("subplot(2,2,2);");
            sw.WriteLine("hold on;");
            sw.WriteLine("plot(x_vec,a_vec,'r');");
            sw.WriteLine("grid on;");
            sw.WriteLine("xlabel('time [sec]');");
            sw.WriteLine("legend('offset');");
            sw.WriteLine("");
            sw.WriteLine("subplot(2,2,3);");
            sw.WriteLine("hold on;");
            sw.WriteLine("plot(x_vec, b_vec,'b');");
            sw.WriteLine("ylim([0.999 1.001]);");
            sw.WriteLine("grid on;");
            sw.WriteLine("xlabel('time [sec]');");
            sw.WriteLine("legend('slope');");
            sw.WriteLine("");
            sw.WriteLine("subplot(2,2,4);");
            sw.WriteLine("hold on;");
            sw.WriteLine("plot(x_vec, latency_vec,'b');");
            sw.WriteLine("grid on;");
            sw.WriteLine("xlabel('time [sec]');");
            sw.WriteLine("legend('latency');");
            sw.Flush();
        }

        /// <summary>
        /// Appends one sample with ticks converted to seconds. xe is x estimated from y, ye is y
        /// estimated from x, and a and b are the fit stored with the item.
        /// </summary>
        private static void addMFileData(StreamWriter sw,
            long x, long xe, long y, long ye, double a, double b, long latency)
        {
            sw.WriteLine("x_vec       =[ x_vec       " + formatDouble(TimeSpan.FromTicks(x).TotalSeconds) + " ];");
            sw.WriteLine("xE_vec      =[ xE_vec      " + formatDouble(TimeSpan.FromTicks(xe).TotalSeconds) + " ];");
            sw.WriteLine("y_vec       =[ y_vec       " + formatDouble(TimeSpan.FromTicks(y).TotalSeconds) + " ];");
            sw.WriteLine("yE_vec      =[ yE_vec      " + formatDouble(TimeSpan.FromTicks(ye).TotalSeconds) + " ];");
            sw.WriteLine("latency_vec =[ latency_vec " + formatDouble(TimeSpan.FromTicks(latency).TotalSeconds) + " ];");
            sw.WriteLine("a_vec       =[ a_vec       " + formatDouble(a) + " ];");
            sw.WriteLine("b_vec       =[ b_vec       " + formatDouble(b) + " ];");
            sw.Flush();
        }

        /// <summary>
        /// Python counterpart of addMFileHeader: imports numpy and matplotlib, defines an
        /// element-wise diff helper and declares the empty lists that addPyFileData appends to.
        /// </summary>
        private static void addPyFileHeader(StreamWriter sw)
        {
            sw.WriteLine("## TP");
            sw.WriteLine("## using numpy and matplotlib");
            sw.WriteLine("");
            sw.WriteLine("import time, sys");
            sw.WriteLine("import numpy as np");
            sw.WriteLine("import matplotlib.pyplot as plt");
            sw.WriteLine("");
            sw.WriteLine("def diff(l1,l2):");
            sw.WriteLine("  res =[]");
            sw.WriteLine("  for i in xrange(len(l1)):");
            sw.WriteLine("      res.append(l1[i] - l2[i])");
            sw.WriteLine("  return res");
            sw.WriteLine("");
            sw.WriteLine("x_vec=[]");
            sw.WriteLine("xE_vec=[]");
            sw.WriteLine("y_vec=[]");
            sw.WriteLine("yE_vec=[]");
            sw.WriteLine("a_vec=[]");
            sw.WriteLine("b_vec=[]");
            sw.WriteLine("latency_vec=[]");
            sw.Flush();
        }

        /// <summary>
        /// Same sample layout as addMFileData, written as list appends.
        /// </summary>
        private static void addPyFileData(StreamWriter sw,
            long x, long xe, long y, long ye, double a, double b, long latency)
        {
            sw.WriteLine("x_vec.append       ( " + formatDouble(TimeSpan.FromTicks(x).TotalSeconds) + " )");
            sw.WriteLine("xE_vec.append      ( " + formatDouble(TimeSpan.FromTicks(xe).TotalSeconds) + " )");
            sw.WriteLine("y_vec.append       ( " + formatDouble(TimeSpan.FromTicks(y).TotalSeconds) + " )");
            sw.WriteLine("yE_vec.append      ( " + formatDouble(TimeSpan.FromTicks(ye).TotalSeconds) + " )");
            sw.WriteLine("latency_vec.append ( " + formatDouble(TimeSpan.FromTicks(latency).TotalSeconds) + " )");
            sw.WriteLine("a_vec.append       ( " + formatDouble(a) + " )");
            sw.WriteLine("b_vec.append       ( " + formatDouble(b) + " )");
            sw.Flush();
        }

        /// <summary>
        /// Draws the same four panels as the MATLAB footer into one figure and ends with
        /// plt.show(), so running the script opens a plot window.
        /// </summary>
        private static void addPyFileFooter(StreamWriter sw)
        {
            sw.WriteLine("fig = plt.figure(1)");
            sw.WriteLine("ax = fig.add_subplot(221)");
            sw.WriteLine("ax.hold(True)");
            sw.WriteLine("ax.grid()");
            sw.WriteLine("plt.xlabel('[]');");
            sw.WriteLine("plt.ylabel('[]');");
            sw.WriteLine("plt.title('x-xEstim und y-yEstim');");
            sw.WriteLine("xDiff = diff(x_vec,xE_vec)");
            sw.WriteLine("yDiff = diff(y_vec,yE_vec)");
            sw.WriteLine("plt.plot(x_vec,xDiff);");
            sw.WriteLine("plt.plot(x_vec,yDiff);");
            sw.WriteLine("");
            sw.WriteLine("fig = plt.figure(1)");
            sw.WriteLine("ay = fig.add_subplot(222)");
            sw.WriteLine("ay.hold(True)");
            sw.WriteLine("ay.grid()");
            sw.WriteLine("plt.xlabel('[]');");
            sw.WriteLine("plt.ylabel('[]');");
            sw.WriteLine("plt.title('Offset');");
            sw.WriteLine("plt.plot(x_vec,a_vec);");
            sw.WriteLine("");
            sw.WriteLine("fig = plt.figure(1)");
            sw.WriteLine("ax = fig.add_subplot(223)");
            sw.WriteLine("ax.hold(True)");
            sw.WriteLine("ax.grid()");
            sw.WriteLine("plt.xlabel('[]');");
            sw.WriteLine("plt.ylabel('[]');");
            sw.WriteLine("plt.title('Slope');");
            sw.WriteLine("plt.plot(x_vec, b_vec);");
            sw.WriteLine("");
            sw.WriteLine("fig = plt.figure(1)");
            sw.WriteLine("ay = fig.add_subplot(224)");
            sw.WriteLine("ay.hold(True)");
            sw.WriteLine("ay.grid()");
            sw.WriteLine("plt.xlabel('[]');");
            sw.WriteLine("plt.ylabel('[]');");
            sw.WriteLine("plt.title('Latency');");
            sw.WriteLine("plt.plot(x_vec, latency_vec);");
            sw.WriteLine("");
            sw.WriteLine("plt.show()");
            sw.Flush();
        }

        /// <summary>
        /// Feeds 3600 synthetic pairs, one per simulated second, into a 100-slot corrector and logs
        /// them to a Python script in the current directory. The finally block stops logging even
        /// if an exception escapes.
        /// </summary>
        public static void SelfTest()
        {
            string fileName;
            string currentDir = Directory.GetCurrentDirectory();
            fileName = currentDir + "\\DSCTimestampCorrection.py";


            DSCTimestampCorrection corrector = null;
            try
            {
                int step = 1000;
                corrector = new DSCTimestampCorrection(100);
                corrector.startLogging(fileName, LoggingType.PYFILE, 10000.0);

                Random r = new Random();
                int ii = 0;
                double timeStampHost;
                double timeStampTarget;
                ulong i;

                double lastErrorHost = 0.0;
                {
                    for (i = 0ul; i < 3600000ul; i += (ulong)step)
                    {
                        timeStampHost = i / 1000.0;

                        // Uniform jitter of -0.05..0.05 s; every 200th sample adds up to 2 s more.
                        double Jitter = 0.1*(r.NextDouble() - 0.5);

                        if (++ii == 200)
                        {
                            ii = 0;
                            Jitter += 2.0 * r.NextDouble();
                        }

                        // Target = host + accumulated drift + jitter. Drift falls by 0.333 s per
                        // step; for example, at host 2 s it is -0.666 s before jitter.
                        timeStampTarget = timeStampHost + lastErrorHost + Jitter;

                        // Step offsets: +0.555 s during the first 600 simulated seconds, -0.777 s
                        // during the next 600, and none afterwards.
                        if (i < 600000ul)
                            timeStampTarget += 0.555;
                        else if (i < 1200000ul)
                            timeStampTarget -= 0.777;

                        lastErrorHost -= 0.333;

                        Console.WriteLine("TH=" + timeStampHost + " TT=" + timeStampTarget);

                        // Times go in as ticks, the unit the corrector works in; latency is 0.
                        long CHostTime = TimeSpan.FromSeconds(timeStampHost).Ticks;
                        long CTargetTime = TimeSpan.FromSeconds(timeStampTarget).Ticks;
                        corrector.enqueueTimeStampPair(CHostTime, CTargetTime, 0);
                    }
                }
            }
            finally
            {
                if (corrector != null)
                {
                    corrector.stopLogging();
                }
            }
        } // test


    /// <summary>
    /// Does nothing while a log is already open. Otherwise it creates or overwrites the file,
    /// records the wall-clock start used by logItem's duration check, and writes the MFILE or
    /// PYFILE header.
    /// </summary>
    public void startLogging(string logFileName, LoggingType logType, double logDuration)
    {
        lock (myLock)
        {
            if (LoggingType.NONE != this.logType || null != logStreamWriter)
                return;

            this.logFileName = logFileName;
            logFileStream = new FileStream(logFileName, FileMode.Create, FileAccess.Write);
            logStreamWriter = new StreamWriter(logFileStream);
            this.logDuration = logDuration;
            this.logType = logType;
            logStartTime = DateTime.Now;

            if (this.logType == LoggingType.MFILE)
                addMFileHeader(logStreamWriter);

            if (this.logType == LoggingType.PYFILE)
                addPyFileHeader(logStreamWriter);
        }
    }

    /// <summary>
    /// Writes the footer, flushes and closes the file, and resets logType to NONE so startLogging
    /// can open a new log. It has no effect when nothing is open.
    /// </summary>
    public void stopLogging()
    {
        lock (myLock)
        {
            if (LoggingType.NONE == logType || null == logStreamWriter)
                return;

            if (logType == LoggingType.MFILE)
                addMFileFooter(logStreamWriter);

            if (logType == LoggingType.PYFILE)
                addPyFileFooter(logStreamWriter);

            logStreamWriter.Flush();
            logFileStream.Flush();
            logStreamWriter.Close();
            logFileStream.Close();
            logStreamWriter = null;
            logFileStream = null;
            logType = LoggingType.NONE;
        }
    }

    private void logItem(TimestampItem item)
    {
        lock (myLock)
        {
            if (LoggingType.NONE == logType || null == logStreamWriter)
                return;

            // Once more than logDuration wall-clock seconds have passed since startLogging, the
            // file is finished and closed instead of logging this item.
            if (TimeSpan.FromTicks(DateTime.Now.Ticks - logStartTime.Ticks).TotalSeconds > logDuration)
            {
                stopLogging();
                return;
            }

            long xx, yy;
            // Items are skipped while either estimate fails, for example while fewer than three
            // pairs are stored and the fit is NaN.
            if (!estimateXFromY(item.TimeStampY, out xx))
                return;

            if (!estimateYFromX(item.TimeStampX, out yy))
                return;

            if (logType == LoggingType.PYFILE)
                addPyFileData(logStreamWriter, item.TimeStampX, xx, item.TimeStampY, yy, item.Offset, item.Slope, item.Latency);

            if (logType == LoggingType.MFILE)
                addMFileData(logStreamWriter, item.TimeStampX, xx, item.TimeStampY, yy, item.Offset, item.Slope, item.Latency);
        }
    }


    /// <summary>
    /// Returns true when both fit values are numbers and the slope is non-zero. double.Epsilon is
    /// the smallest positive double, so only a zero slope is rejected, which keeps estimateXFromY
    /// from dividing by zero.
    /// </summary>
    public bool CanEstimate()
    {
        if (double.IsNaN(offsetA) || double.IsNaN(slopeB))
            return false;

        if ((slopeB >= double.Epsilon) || (slopeB <= -double.Epsilon))
            return true;

        return false;
    }

    public double Offset
    {
        get
        {
            lock (myLock)
            {
                return offsetA;
            }
        }
    }

    public double Slope
    {
        get
        {
            lock (myLock)
            {
                return slopeB;
            }
        }
    }

    /// <summary>
    /// Inverts the fit: x = offsetX0 + (seconds(y - offsetY0) - offsetA) / slopeB. With base (0,0),
    /// offsetA 0.5 and slopeB 2, y = 10.5 s gives x = 5 s. An unusable fit or overflowing tick
    /// arithmetic returns false with xx = long.MaxValue.
    /// </summary>
    public bool estimateXFromY(long y, out long xx)
    {
        lock (myLock)
        {
            xx = long.MaxValue;
            if (!CanEstimate())
                return false;

            bool success = false;
            try
            {
                // checked makes an out-of-range difference throw OverflowException, which the
                // catch turns into a false result.
                TimeSpan t = TimeSpan.FromTicks(checked(y - offsetY0)); //  t = (y-offsetY0)
                double r = (t.TotalSeconds - offsetA) / slopeB;
                if (!double.IsNaN(r))
                {
                    xx = TimeSpan.FromSeconds(r).Ticks;
                    xx = checked(xx + offsetX0);
                    success = true;
                }
            }
            catch (ArithmeticException)
            {
                xx = long.MaxValue;
                success = false;
            }
            return success;
        }
    }

    /// <summary>
    /// Applies the fit forward: y = offsetY0 + offsetA + slopeB * seconds(x - offsetX0). With base
    /// (0,0), offsetA 0.5 and slopeB 2, x = 5 s gives 10.5 s.
    /// </summary>
    public bool estimateYFromX(long x, out long yy)
    {
        lock (myLock)
        {
            yy = long.MaxValue;
            if (!CanEstimate())
               return false;

            bool success = false;
            try
            {
                double r = offsetA + slopeB * TimeSpan.FromTicks(checked(x - offsetX0)).TotalSeconds;
                if (!double.IsNaN(r))
                {
                    yy = TimeSpan.FromSeconds(r).Ticks;
                    yy = checked(yy + offsetY0);
                    success = true;
                }
            }
            catch (ArithmeticException)
            {
                yy = long.MaxValue;
                success = false;
            }
            return success;
        }
    }

    /// <summary>
    /// Refits from the running sums for count pairs. Callers pass the count after their change,
    /// because Count() changes only in addPost or incRead. Below three pairs, or on arithmetic
    /// failure, both values stay NaN.
    /// </summary>
    private bool updateOffsetAndSlope(ulong count)
    {
        lock (myLock)
        {
            offsetA = double.NaN;
            slopeB = double.NaN;
            if (count < 3)
                return false;

            bool success = false;
            try
            {
                // The slope is the ratio of mean relative y to mean relative x, and the offset
                // puts the point of means on the line. A zero x mean yields a non-finite slope and
                // a NaN offset, so success stays false.
                slopeB = ymean(count) / xmean(count);
                offsetA = ymean(count) - slopeB * xmean(count);
                if ((!double.IsNaN(offsetA)) && (!double.IsNaN(slopeB)))
                {
                    success = true;
                }
            }
            catch (ArithmeticException)
            {
                offsetA = double.NaN;
                slopeB = double.NaN;
                success = false;
            }
            return success;
        }
    }

    private double xmean(double count)
    {
        lock (myLock)
        {
            return sumX / count;
        }
    }
    private double ymean(double count)
    {
        lock (myLock)
        {
            return sumY / count;
        }
    }


    /// <summary>
    /// Writes a MATLAB script for the stored pairs, oldest first, while holding the lock, so
    /// enqueues wait until it finishes. Estimates use the current fit, while the offset and slope
    /// columns are those stored at enqueue. Pairs whose estimate fails are omitted.
    /// </summary>
    public void toMFile(string fullFilePathName)
    {
        lock (myLock)
        {
            FileStream fs = new FileStream(fullFilePathName, FileMode.Create, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);
            try
            {
                addMFileHeader(sw);
                foreach (TimestampItem item in this)
                {
                    long xx, yy;
                    if (!estimateXFromY(item.TimeStampY, out xx))
                        continue;

                    if (!estimateYFromX(item.TimeStampX, out yy))
                        continue;

                    addMFileData(sw, item.TimeStampX, xx, item.TimeStampY, yy, item.Offset, item.Slope, item.Latency);
                }

                addMFileFooter(sw);
                sw.Flush();
                fs.Flush();
            }
            finally
            {
                sw.Close();
                fs.Close();
            }
        }
    }

    /// <summary>
    /// Python version of toMFile, selecting rows the same way.
    /// </summary>
    public void toPyFile(string fullFilePathName)
    {
        lock (myLock)
        {
            FileStream fs = new FileStream(fullFilePathName, FileMode.Create, FileAccess.Write);
            StreamWriter sw = new StreamWriter(fs);
            try
            {
                addPyFileHeader(sw);
                foreach (TimestampItem item in this)
                {
                    long xx, yy;
                    if (!estimateXFromY(item.TimeStampY, out xx))
                        continue;

                    if (!estimateYFromX(item.TimeStampX, out yy))
                        continue;

                    addPyFileData(sw, item.TimeStampX, xx, item.TimeStampY, yy, item.Offset, item.Slope, item.Latency);
                }
                addPyFileFooter(sw);
                sw.Flush();
                fs.Flush();
            }
            finally
            {
                sw.Close();
                fs.Close();
            }
        }
    }


    /// <summary>
    /// Empties the buffer, sets the base to long.MaxValue and the fit to NaN, so the next enqueue
    /// becomes the new base pair. Slots keep their old contents but are no longer counted.
    /// </summary>
    public void clearData()
    {
        lock (myLock)
        {
            readPos = 0;
            writePos = 0;

            numReads = 0;
            numWrites = 0;

            sumX = 0.0;
            sumY = 0.0;

            offsetX0 = long.MaxValue;
            offsetY0 = long.MaxValue;
            offsetA = double.NaN;
            slopeB = double.NaN;
        }
    }

    public ulong Count()
    {
        lock (myLock)
        {
            return numWrites - numReads;
        }
    }

    public ulong Capacity()
    {
        return fixedCapacity;
    }

    /// <summary>
    /// Fill level in percent, rounded down: 37 of 100 slots gives 37. A full or zero-capacity
    /// buffer gives 100, which also avoids dividing by zero.
    /// </summary>
    public int getLoad()
    {
        lock (myLock)
        {
            if ((numWrites - numReads >= fixedCapacity) || fixedCapacity == 0)
                return 100;

            return (int)((numWrites - numReads) * 100 / fixedCapacity);
        }
    }

    /// <summary>
    /// Advances the read slot with wrap-around and counts the read; dequeueTimeStampPair calls it
    /// after reading the slot.
    /// </summary>
    private void incRead()
    {
        lock (myLock)
        {
            readPos++;
            if (readPos >= fixedCapacity) readPos = 0;
            numReads++;
        }
    }

    /// <summary>
    /// Reports whether a free slot exists without changing the buffer.
    /// </summary>
    private bool addPre2()
    {
        lock (myLock)
        {
            if (numWrites - numReads >= fixedCapacity) return false;

            return true;
        }
    }

    /// <summary>
    /// When the buffer is full, drops the oldest pair through dequeueTimeStampPair, which also
    /// removes that pair from the sums. Returns true in every case.
    /// </summary>
    private bool addPre()
    {
        lock (myLock)
        {
            if (numWrites - numReads >= fixedCapacity)
            {
                long x, y, latency;
                dequeueTimeStampPair(out x, out y, out latency);
                    // oldest valus get overwritten
            }

            return true;
        }
    }

    /// <summary>
    /// Commits the slot written by enqueueTimeStampPair. It runs last, so Count() excludes the new
    /// pair during the rebase and the fit.
    /// </summary>
    private void addPost()
    {
        lock(myLock)
        {
            writePos++;
            if (writePos >= fixedCapacity) writePos = 0;
            numWrites++;
        }
    }

    /// <summary>
    /// Wall-clock seconds since the last enqueue, or 0 while the buffer is empty.
    /// </summary>
    public double SecondsSinceLastEnqueue
    {
        get
        {
            lock (myLock)
            {
                if (Count() == 0ul)
                    return 0.0;

                TimeSpan diff = DateTime.Now - lastEnqueueTime;
                return diff.TotalSeconds;
            }
        }
    }

    /// <summary>
    /// Stores one pair at writePos, then updates the base, sums and fit, logs the item, and commits
    /// the slot. Keep this order: the fit counts the new pair as 1 + Count() because addPost has
    /// not yet run.
    /// </summary>
    public void enqueueTimeStampPair(long x, long y, long latency)
    {
        lock (myLock)
        {
            if (!addPre())
                return;

            lastEnqueueTime = DateTime.Now;

            items[writePos].Latency = latency;
            items[writePos].TimeStampX = x;
            items[writePos].TimeStampY = y;

            // The first pair since clearData becomes the base, so it adds zero to both sums.
            if (0 == numWrites)
            {
                offsetX0 = x;
                offsetY0 = y;
            }
            else
            {
                TimestampItem first = items[readPos];

                // Rebases when the oldest pair is more than an hour past the base on both clocks.
                // Each of the Count() stored pairs then shrinks by the shift; for example, 10
                // pairs and a 2 h shift lower sumX by 72000 s.
                if ((first.TimeStampX - offsetX0 > tLim) && (first.TimeStampY - offsetY0 > tLim))
                {
                    long oldOffsetX0 = first.TimeStampX - offsetX0;
                    long oldOffsetY0 = first.TimeStampY - offsetY0;

                    offsetX0 = offsetX0 + oldOffsetX0;
                    offsetY0 = offsetY0 + oldOffsetY0;

                    sumX = sumX - TimeSpan.FromTicks((long)Count() * oldOffsetX0).TotalSeconds;
                    sumY = sumY - TimeSpan.FromTicks((long)Count() * oldOffsetY0).TotalSeconds;
                }
            }

            // The new pair is added relative to the possibly moved base, matching the pairs
            // already summed.
            sumX = sumX + TimeSpan.FromTicks(x - offsetX0).TotalSeconds;
            sumY = sumY + TimeSpan.FromTicks(y - offsetY0).TotalSeconds;

            {
                updateOffsetAndSlope(1 + Count());

                // Stores the fit valid when this pair arrived; logging and export write it as the
                // offset and slope columns.
                items[writePos].Offset = Offset;
                items[writePos].Slope = Slope;

                logItem(items[writePos]); // maybe there the data is old and should not be logged
            }

            addPost();
        }
    }

    /// <summary>
    /// Removes and returns the oldest pair, or returns false with all outputs -1 when empty. Its
    /// share is subtracted using the current base, and the fit is redone for Count() - 1 pairs
    /// because incRead runs afterwards.
    /// </summary>
    public bool dequeueTimeStampPair(out long x, out long y, out long latency)
    {
        lock (myLock)
        {
            x = -1;
            y = -1;
            latency = -1;

            if (0 == numWrites || numReads >= numWrites)
                return false;

            latency = items[readPos].Latency;
            x = items[readPos].TimeStampX;
            y = items[readPos].TimeStampY;

            sumX = sumX - TimeSpan.FromTicks(x - offsetX0).TotalSeconds;
            sumY = sumY - TimeSpan.FromTicks(y - offsetY0).TotalSeconds;

            // old values are lost after dequeueing one item, hence we can only re-calculate the state
            updateOffsetAndSlope(Count() - 1);

            incRead();
            return true;
        }
    }

    /// <summary>
    /// Resets the shared cursor and returns this instance, so starting a new foreach restarts any
    /// enumeration already in progress.
    /// </summary>
    public IEnumerator GetEnumerator()
    {
        Reset();
        return this;
    }

    public object Current
    {
        // readPosForEnumerator und countForEnumerator
        get { return items[readPosForEnumerator]; }
    }

    /// <summary>
    /// The first call moves to the oldest pair at readPos, and later calls step forward with
    /// wrap-around while the visited count is at most Count(). Example: with capacity 4, readPos 3
    /// and two items, it visits slots 3 and 0, then returns false.
    /// </summary>
    public bool MoveNext() // move to next pos
    {
        if (Count() == 0)
            return false;

        if (countForEnumerator == 0)
        {
            readPosForEnumerator = readPos;
            countForEnumerator = 1;
            return true;
        }
        else
        {
            readPosForEnumerator++;
            countForEnumerator++;
            if (readPosForEnumerator >= fixedCapacity) readPosForEnumerator = 0;
            return countForEnumerator <= Count();
        }
    }

    public void Reset()
    {
        readPosForEnumerator = 0;
        countForEnumerator = 0;
    }

    }

}
