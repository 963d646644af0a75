/*
 * Shows a tank level gauge with labelled set-point tags and scale marks, along with pump status
 * buttons, and keeps them current from three event sources wired up in the constructor.
 * StatusChanged reads the set-point levels, units and pump configuration into shared fields, then
 * redraws the marks and tags. DataChanged uses those fields to size the level fill, blink the
 * alarm and override tags, show warnings and fill in the pump buttons. ConnectionStateChanged
 * enables or clears the controls. OnSizeAllocated lays out the regions by device idiom and
 * orientation, then redraws marks and tags, because both depend on measured view sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace EzConnectMobileForms
{
    public partial class StatusPageTablet : ContentPage
    {
        /// <summary>
        /// Supplies _CommManager, which raises connection events and parses warning flags, and the
        /// _logDownloadable flag that this page switches on and off with the connection.
        /// </summary>
        private App _app;

        /// <summary>
        /// X of the horizontal and diagonal tag lines inside the gauge fill; nothing in this class
        /// assigns it, so it stays 0.
        /// </summary>
        private double rectangleLineX;
        /// <summary>
        /// Tag lines are 105% of the fill's width and 0.5% of its height, as proportional bounds.
        /// </summary>
        private double rectangleLineWidth = 1.05;
        private double rectangleLineHeight = 0.005;

        /// <summary>
        /// Each set-point is kept as a string for label text and as a double for ratio maths. These
        /// defaults apply until the first StatusChanged. The OpRange string is also the divisor for
        /// the level fill in OnPacketDataUpdated.
        /// </summary>
        private string OpRange = "40";
        private string alarmLevel = "32";
        private string overrideLevel = "24";
        private string startLevel = "16";
        private string stopLevel = "8";
        private double OpRangeValue = 40.0;
        private double alarmLevelValue = 32.0;
        private double overrideLevelValue = 24.0;
        private double startLevelValue = 16.0;
        private double stopLevelValue = 8.0;
        /// <summary>
        /// Holds the enum's zero value until StatusChanged reads SensorUnits; it decides whether
        /// the level string gets a decimal point.
        /// </summary>
        private UnitsOfMeasureEnum UnitsEnum;
        private string UnitsString = " in";
        private bool isSimplex;
        private bool isDemand;

        /// <summary>
        /// blink flips on every data packet; alarmBlink and overrideBlink copy it only while their
        /// flag is on, so those tags alternate colours packet by packet.
        /// </summary>
        private bool alarmBlink;
        private bool overrideBlink;
        private bool blink;

        public StatusPageTablet(App app)
        {
            InitializeComponent();

            _app = app;

            // The pump button view model receives this page as well as the app.
            this.BindingContext = new StatusPageButtonsViewModel(_app, this); // Pump Buttons View Model

            // On tablets stackMain is hidden, and the logo and paddings are adjusted once here;
            // OnSizeAllocated then places the remaining regions.
            if (Device.Idiom == TargetIdiom.Tablet)
            {
                stackMain.IsVisible = false;
                imageSELRERIOLogo.SetDynamicResource(Image.SourceProperty, "SELRERIOLogoPhone");
                contentViewImage.Padding = new Thickness(10, 3, 10, 0);
                absLayoutGuageBoarder.Padding = new Thickness(1, 1, 1, 1);
                buttonSyncClock.VerticalOptions = LayoutOptions.Center;
                buttonDownloadLog.VerticalOptions = LayoutOptions.Center;
            }

            //
            //  Packet Handler Events
            //
            EzConnectStatus.Instance.DataChanged += OnPacketDataUpdated;
            // Until the first StatusChanged arrives, data updates scale the level against the
            // default OpRange of 40.
            EzConnectStatus.Instance.StatusChanged += OnPacketStatusUpdated;

            //
            //  CommManager Events
            //
            _app._CommManager.ConnectionStateChanged += OnConnectionStateChanged;

            //
            //  Set Version
            //
            labelSoftwareRelease.Text = DependencyService.Get<IAppResources>().GetBuildVersion();

            // Starts in the disconnected look: dashes, disabled buttons, no popup.
            InitButtonsAndLabels();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            // Each Rectangle is x, y, width, height, as AbsoluteLayout reads them for each child's
            // layout flags; only stackMain changes orientation, and only on phones.
            base.OnSizeAllocated(width, height);

            if (Device.Idiom == TargetIdiom.Tablet)
            {
                if (width > height) // landscape
                {
                    AbsoluteLayout.SetLayoutBounds(absLayoutGuageView, new Rectangle(0, 1, .35, 1));
                    AbsoluteLayout.SetLayoutBounds(contentViewImage, new Rectangle(1, 0, .65, 0.2));
                    AbsoluteLayout.SetLayoutBounds(stackLayoutPanelInfo, new Rectangle(1, 0.32, 0.65, 0.38));
                    AbsoluteLayout.SetLayoutBounds(stackLayoutButtons, new Rectangle(1, 1.0, .65, 0.42));
                }
                else // portrait
                {
                    AbsoluteLayout.SetLayoutBounds(contentViewImage, new Rectangle(0.5, 0, 1, 0.15));
                    AbsoluteLayout.SetLayoutBounds(stackLayoutPanelInfo, new Rectangle(0.5, 0.2, 1, 0.25));
                    AbsoluteLayout.SetLayoutBounds(absLayoutGuageView, new Rectangle(0, 1, .5, 0.6));
                    AbsoluteLayout.SetLayoutBounds(stackLayoutButtons, new Rectangle(1, 1.0, .5, 0.6));
                }
            }
            else
            {
                if (width > height) // landscape
                {
                    AbsoluteLayout.SetLayoutBounds(absLayoutGuageView, new Rectangle(0, 1, .25, 1));
                    AbsoluteLayout.SetLayoutBounds(contentViewImage, new Rectangle(0.33, 0, 0.25, 0.25));
                    AbsoluteLayout.SetLayoutBounds(stackLayoutPanelInfo, new Rectangle(0.7125, 0, 0.3, 0.25));
                    AbsoluteLayout.SetLayoutBounds(stackLayoutButtons, new Rectangle(1, 0, 0.2, 0.25));
                    AbsoluteLayout.SetLayoutBounds(stackMain, new Rectangle(1, 1, .75, .75));
                    stackMain.Orientation = StackOrientation.Horizontal;
                }
                else // portrait
                {
                    AbsoluteLayout.SetLayoutBounds(contentViewImage, new Rectangle(0, 0, .4, 0.2));
                    AbsoluteLayout.SetLayoutBounds(absLayoutGuageView, new Rectangle(0, 0.5, .4, 0.6));
                    AbsoluteLayout.SetLayoutBounds(stackLayoutButtons, new Rectangle(0, 1, .4, 0.2));
                    AbsoluteLayout.SetLayoutBounds(stackLayoutPanelInfo, new Rectangle(1, 0, 0.6, 0.2));
                    AbsoluteLayout.SetLayoutBounds(stackMain, new Rectangle(1, 1, .6, .8));
                    stackMain.Orientation = StackOrientation.Vertical;
                }
            }

            // Marks and tags read Width, Height and Bounds of the gauge views, so they are
            // recomputed after every size change.
            SetupLevelMarks();
            SetupLevelTag();
        }

        /// <summary>
        /// Refreshes board info, the level fill, warning flags, blink state and pump buttons from
        /// the latest packet.
        /// </summary>
        private void OnPacketDataUpdated(object sender, EventArgs e)
        {
            // Set settings values
            labelControlBoardID.Text = EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.SerialNumber).Value.ToString();
            labelPanelRelease.Text = EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.RevisionNbr).Value.ToString();
            labelPanelTime.Text = EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.CurrentDateTime).Value.ToString();

            // Set Level Indicator
            string level = EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.CLevelFreq).StringValue;

            // The value arrives as a whole number of tenths: "123" becomes "12.3", and "5" becomes
            // ".5", which still parses.
            if (UnitsEnum == UnitsOfMeasureEnum.TenthsOfInches)
            {
                level = level.Insert(level.Length - 1, ".");
            }

            // The label carries the unit suffix, so `level` is parsed below without it.
            labelLevelHeight.Text = level + UnitsString;

            // Example: level 12.3 with OpRange "40" gives 0.3075, so the fill covers about 31% of
            // the gauge. Levels above range are capped at a full gauge.
            double heightRatio = double.Parse(level) / double.Parse(OpRange);

            if (heightRatio > 1)
            {
                heightRatio = 1;
            }

            // x .5 and y 1 keep the fill centred and pinned to the bottom, so it grows upward as
            // heightRatio rises.
            AbsoluteLayout.SetLayoutBounds(contentViewLevel, new Rectangle(.5, 1, 1, heightRatio));

            // Parse Warnings
            short[] ParsedBytes = _app._CommManager.ParseBytes(-1);

            short generalAlarmOn = ParsedBytes[4];
            short diagAlarmOn = ParsedBytes[3];
            short overrideOn = ParsedBytes[2];
            short redundantHiFloat = ParsedBytes[6];

            // Flipped once per packet, so the blink rate follows the packet rate, not a timer.
            blink = !blink;

            if (diagAlarmOn > 0)
            {
                alarmBlink = blink;
            } else
            {
                alarmBlink = false;
            }

            if (overrideOn > 0)
            {
                overrideBlink = blink;
            } else
            {
                overrideBlink = false;
            }

            // Applied each packet so the alarm and override tags pick up the new blink phase.
            SetupLevelTagColors();

            // The general alarm outranks the redundant high float; only one warning shows at a
            // time, and it alternates red and grey with blink.
            if (generalAlarmOn > 0)
            {
                labelWarning.Text = "C Level Error";
                labelWarning.TextColor = Color.White;
                labelWarning.BackgroundColor = (blink) ? Color.FromHex("808080") : Color.Red;
                contentViewWarning.IsVisible = true;
            }
            else if (redundantHiFloat > 0)
            {
                labelWarning.Text = "Redundant High Float";
                labelWarning.TextColor = Color.White;
                labelWarning.BackgroundColor = (blink) ? Color.FromHex("808080") : Color.Red;
                contentViewWarning.IsVisible = true;
            }
            else
            {
                contentViewWarning.IsVisible = false;
            }

            // Pump Buttons
            PumpStatusDataUpdated();
        }

        /// <summary>
        /// Reloads the set-points, units and pump mode that the gauge drawing depends on. OpRange
        /// comes from StringValue and the others from Value; each is then parsed to a double.
        /// </summary>
        private void OnPacketStatusUpdated(object sender, EventArgs e)
        {
            // Get level tag values
            OpRange = EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.OpRange).StringValue;
            OpRangeValue = double.Parse(OpRange);
            alarmLevel = EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.AlarmLevel).Value.ToString();
            alarmLevelValue = double.Parse(alarmLevel);
            overrideLevel = EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.OverrideLevel).Value.ToString();
            overrideLevelValue = double.Parse(overrideLevel);
            startLevel = EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.StartLevel).Value.ToString();
            startLevelValue = double.Parse(startLevel);
            stopLevel = EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.StopLevel).Value.ToString();
            stopLevelValue = double.Parse(stopLevel);

            // Only Centimeters gives " cm"; every other unit, tenths of inches included, shows "
            // in".
            UnitsEnum = (UnitsOfMeasureEnum)EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.SensorUnits).Value;
            UnitsString = " in";
            if (UnitsEnum == UnitsOfMeasureEnum.Centimeters)
            {
                UnitsString = " cm";
            }

            // isSimplex and isDemand are used together only by HideOverrideIfSimplex, which
            // SetupLevelTag calls.
            if ((PumpConfigurationEnum)EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.PumpConfig).Value == PumpConfigurationEnum.Simplex)
            {
                isSimplex = true;
            } else
            {
                isSimplex = false;
            }

            if ((PumpingOperationEnum)EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.Dosing).Value == PumpingOperationEnum.Demand)
            {
                isDemand = true;
            } else
            {
                isDemand = false;
            }

            // Redraws with the new range and set-points. The level fill waits for the next data
            // packet.
            SetupLevelMarks();
            SetupLevelTag();
        }

        private void OnConnectionStateChanged(object sender, ConnectionStateEventArgs e)
        {
            // The handler may be raised off the UI thread, so all control changes are posted to
            // the main thread.
            Device.BeginInvokeOnMainThread(async () =>
            {
                switch (e.connectionState)
                {
                    // Any connected state without data activity enables the controls and closes
                    // the popup.
                    case ConnectionState.Connected:
                    case ConnectionState.ConnectedPasswordVerified:
                    case ConnectionState.ConnectedLoadingDataSuccessful:
                        buttonSyncClock.IsEnabled = true;
                        _app._logDownloadable = true;
                        EnableButtons(true);
                        StatusPopup.IsVisible = false;
                        break;

                    // Connecting also blanks the pump fields, so values from the last session are
                    // not shown.
                    case ConnectionState.Connecting:
                        buttonSyncClock.IsEnabled = false;
                        _app._logDownloadable = false;
                        EnableButtons(false);
                        ResetButtonsAndLabels();
                        labelStatusPopup.Text = "Connecting...";
                        StatusPopup.IsVisible = true;
                        break;

                    // During reads and writes the controls are disabled, but the current values
                    // stay on screen under the popup.
                    case ConnectionState.ConnectedWritingData:
                    case ConnectionState.ConnectedLoadingData:
                        buttonSyncClock.IsEnabled = false;
                        _app._logDownloadable = false;
                        EnableButtons(false);
                        labelStatusPopup.Text = "Data Activity...";
                        StatusPopup.IsVisible = true;
                        break;

                    // Any other state returns the page to its initial disconnected look, popup
                    // hidden.
                    default:
                        InitButtonsAndLabels();
                        break;
                }
            });
        }

        /// <summary>
        /// Each pump status array is read by position: 0 status text, 1 HOA mode, 2 run minutes, 3
        /// cycle count. The HOA button turns red for "OFF", orange for "HAND" and green for any
        /// other text.
        /// </summary>
        private void PumpStatusDataUpdated()
        {
            labelPump1Status.Text = EzConnectStatus.Instance.Pump1Status[0].StringValue;
            buttonPump1HOA.Text = EzConnectStatus.Instance.Pump1Status[1].StringValue;
            buttonPump1RunMinutes.Text = EzConnectStatus.Instance.Pump1Status[2].StringValue;
            buttonPump1CycleCount.Text = EzConnectStatus.Instance.Pump1Status[3].StringValue;

            if (EzConnectStatus.Instance.Pump1Status[1].StringValue == "OFF")
            {
                buttonPump1HOA.BackgroundColor = Color.Red;
            }
            else if (EzConnectStatus.Instance.Pump1Status[1].StringValue == "HAND")
            {
                buttonPump1HOA.BackgroundColor = Color.FromHex("FF9900");
            }
            else
            {
                buttonPump1HOA.BackgroundColor = Color.FromHex("95C940");
            }

            // Reads the setting directly, not isSimplex. A simplex panel hides pump 2 and returns
            // before Pump2Status is read.
            if ((PumpConfigurationEnum)EzConnectStatus.Instance.EzConnectSettings.GetSettingByRegisterEnum(SettingIdEnum.PumpConfig).Value == PumpConfigurationEnum.Simplex)
            {
                stackPump2.IsVisible = false;
                return;
            }

            stackPump2.IsVisible = true;
            labelPump2Status.Text = EzConnectStatus.Instance.Pump2Status[0].StringValue;
            buttonPump2HOA.Text = EzConnectStatus.Instance.Pump2Status[1].StringValue;
            buttonPump2RunMinutes.Text = EzConnectStatus.Instance.Pump2Status[2].StringValue;
            buttonPump2CycleCount.Text = EzConnectStatus.Instance.Pump2Status[3].StringValue;

            if (EzConnectStatus.Instance.Pump2Status[1].StringValue == "OFF")
            {
                buttonPump2HOA.BackgroundColor = Color.Red;
            }
            else if (EzConnectStatus.Instance.Pump2Status[1].StringValue == "HAND")
            {
                buttonPump2HOA.BackgroundColor = Color.FromHex("FF9900");
            }
            else
            {
                buttonPump2HOA.BackgroundColor = Color.FromHex("95C940");
            }
        }

        /// <summary>
        /// A tag's ratio is its distance from the top of the gauge: 1 - level / OpRange. With the
        /// defaults, alarm 32/40 gives 0.2, override 0.4, start 0.6 and stop 0.8. A set-point above
        /// the range is clamped to 0, the top.
        /// </summary>
        private void SetupLevelTag()
        {
            string alarm = EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.AlarmLevel) + ": " + alarmLevel + UnitsString;
            double alarmRatio = 1 - (alarmLevelValue / OpRangeValue);
            if (alarmRatio < 0)
            {
                alarmRatio = 0;
            }

            string over = EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.OverrideLevel) + ": " + overrideLevel + UnitsString;
            double overRatio = 1 - (overrideLevelValue / OpRangeValue);
            if (overRatio < 0)
            {
                overRatio = 0;
            }

            string start = EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.StartLevel) + ": " + startLevel + UnitsString;
            double startRatio = 1 - (startLevelValue / OpRangeValue);
            if (startRatio < 0)
            {
                startRatio = 0;
            }

            string stop = EzConnectStatus.Instance.GetModifiedLabel(SettingIdEnum.StopLevel) + ": " + stopLevel + UnitsString;
            double stopRatio = 1 - (stopLevelValue / OpRangeValue);
            if (stopRatio < 0)
            {
                stopRatio = 0;
            }

            var alarmTag = new GuageTagsLines()
            {
                HeightRatio = alarmRatio,
                LabelText = alarm,
                _ContentView = contentViewAlarm,
                _Label = labelAlarm,
                _line = lineAlarm,
                _lineDiag = lineAlarmDiag
            };

            var overrideTag = new GuageTagsLines()
            {
                HeightRatio = overRatio,
                LabelText = over,
                _ContentView = contentViewOverride,
                _Label = labelOverride,
                _line = lineOverride,
                _lineDiag = lineOverrideDiag
            };

            var startTag = new GuageTagsLines()
            {
                HeightRatio = startRatio,
                LabelText = start,
                _ContentView = contentViewStart,
                _Label = labelStart,
                _line = lineStart,
                _lineDiag = lineStartDiag
            };

            var stopTag = new GuageTagsLines()
            {
                HeightRatio = stopRatio,
                LabelText = stop,
                _ContentView = contentViewStop,
                _Label = labelStop,
                _line = lineStop,
                _lineDiag = lineStopDiag
            };

            var LevelTags = new List<GuageTagsLines>();
            LevelTags.Add(alarmTag);
            LevelTags.Add(overrideTag);
            LevelTags.Add(startTag);
            LevelTags.Add(stopTag);

            // Ascending ratio means highest level first, so the label boxes fill slots from top to
            // bottom in level order, whichever set-point is highest. With the defaults, alarm
            // takes slot 0 and stop takes slot 3.
            LevelTags = LevelTags.OrderBy(item => item.HeightRatio).ToList();

            for (int i = 3; i >= 0; i--)
            {
                // Slot i sits at y = i × 0.33, so slots are 0, 0.33, 0.66 and 0.99, each half wide
                // and 16% high, against the right edge.
                AbsoluteLayout.SetLayoutBounds(LevelTags[i]._ContentView, new Rectangle(1, i * .33, .5, .16));
                DrawLevelTag(LevelTags[i]);
            }

            // A redraw must not wipe out the blink colours or the override visibility, so both are
            // applied again.
            SetupLevelTagColors();
            HideOverrideIfSimplex();
        }

        /// <summary>
        /// Places the tag's horizontal line at its ratio, then runs a diagonal line from the right
        /// end of that line to the left middle of the label.
        /// </summary>
        private void DrawLevelTag(GuageTagsLines drawObject)
        {
            // SetUp Labels and line
            drawObject._Label.Text = drawObject.LabelText;
            // A fresh line's Bounds are read just below, so they come from its last layout pass.
            AbsoluteLayout.SetLayoutBounds(drawObject._line, new Rectangle(rectangleLineX, drawObject.HeightRatio, rectangleLineWidth, rectangleLineHeight));

            // Draw the diag line
            double fromX = absLayoutGuageBoarder.Bounds.Location.X + absLayoutGuageFill.Bounds.Location.X + drawObject._line.Bounds.Right;
            double fromY = absLayoutGuageBoarder.Bounds.Location.Y + absLayoutGuageFill.Bounds.Location.Y + drawObject._line.Bounds.Center.Y;

            double toX = drawObject._ContentView.Bounds.Location.X + drawObject._Label.Bounds.Left;
            double toY = drawObject._ContentView.Bounds.Location.Y + drawObject._Label.Bounds.Center.Y;
            double lineXDiff = toX - fromX;
            double lineYDiff = toY - fromY;
            // Atan2 gives the slope angle, in degrees for Rotation. Example: dx 100, dy −50 gives
            // about −26.6°, so the line tilts up toward a label above it.
            double radians = Math.Atan2(lineYDiff, lineXDiff);
            var degrees = radians * (180 / Math.PI);

            // The pixel length is divided by the fill width to give a proportional width. Example:
            // √(100² + 50²) ≈ 111.8 over a 200-wide fill gives 0.559.
            var newLength = Math.Sqrt(Math.Pow(lineXDiff, 2) + Math.Pow(lineYDiff, 2)) / absLayoutGuageFill.Bounds.Width;

            AbsoluteLayout.SetLayoutBounds(drawObject._lineDiag, new Rectangle(rectangleLineX, drawObject.HeightRatio, newLength, rectangleLineHeight));
            // Rotating about the left end, shifted by the horizontal line's width, keeps the
            // diagonal joined to the end of the horizontal line.
            drawObject._lineDiag.AnchorX = 0.0;
            drawObject._lineDiag.TranslationX = drawObject._line.Width;
            drawObject._lineDiag.Rotation = degrees;
        }

        /// <summary>
        /// Alarm is light grey with black text and turns red with white text while blinking.
        /// Override is darker grey and turns red while blinking; its text is always white. Start
        /// and stop colours are not touched here.
        /// </summary>
        private void SetupLevelTagColors()
        {
            Color clrAlarmBg = (alarmBlink) ? Color.Red : Color.FromHex("A0A0A0");
            Color clrAlarmTxt = (alarmBlink) ? Color.White : Color.Black;

            Color clrOverBG = (overrideBlink) ? Color.Red : Color.FromHex("808080");
            Color clrOverTxt = Color.White;

            lineAlarm.Color = clrAlarmBg;
            lineAlarmDiag.Color = clrAlarmBg;
            labelAlarm.BackgroundColor = clrAlarmBg;
            labelAlarm.TextColor = clrAlarmTxt;

            lineOverride.Color = clrOverBG;
            lineOverrideDiag.Color = clrOverBG;
            labelOverride.BackgroundColor = clrOverBG;
            labelOverride.TextColor = clrOverTxt;
        }

        private void HideOverrideIfSimplex()
        {
            // The override tag is hidden only when the panel is both simplex and demand; in every
            // other mix it is shown again.
            if (isSimplex && isDemand)
            {
                lineOverride.IsVisible = false;
                lineOverrideDiag.IsVisible = false;
                contentViewOverride.IsVisible = false;
            } else
            {
                lineOverride.IsVisible = true;
                lineOverrideDiag.IsVisible = true;
                contentViewOverride.IsVisible = true;
            }
        }

        /// <summary>
        /// The mark spacing grows in steps of 10 with the range: the integer cast is applied before
        /// the ×10. OpRange 40 gives (85/50) → 1 → 10, and 120 gives (165/50) → 3 → 30. Each mark's
        /// ratio is measured from the top, like the tags.
        /// </summary>
        private void SetupLevelMarks()
        {
            int marksDifference = ((int)((OpRangeValue + 45.0) / 50.0) * 10);

            double markTop4HeightRatio = 1 - ((marksDifference * 4) / OpRangeValue);
            double markTop3HeightRatio = 1 - ((marksDifference * 3) / OpRangeValue);
            double markTop2HeightRatio = 1 - ((marksDifference * 2) / OpRangeValue);
            double markTop1HeightRatio = 1 - ((marksDifference * 1) / OpRangeValue);

            // A mark within 10% of the top would crowd the top label, so the first mark that
            // close, and every mark above it, is hidden. With OpRange 40, marks 10, 20 and 30 sit
            // at 0.75, 0.5 and 0.25, mark 40 sits at 0, and the result is 3.
            if (markTop1HeightRatio <= .1)
            {
                SetLevelMarksLabels(marksDifference, 0);
            }
            else if (markTop2HeightRatio <= .1)
            {
                SetLevelMarksLabels(marksDifference, 1);
            }
            else if (markTop3HeightRatio <= .1)
            {
                SetLevelMarksLabels(marksDifference, 2);
            }
            else if (markTop4HeightRatio <= .1)
            {
                SetLevelMarksLabels(marksDifference, 3);
            }
            else
            {
                SetLevelMarksLabels(marksDifference, 4);
            }

            // The top mark sits at 0 and the bottom mark at 1. Hidden marks are still positioned.
            TranslateLevelMarks(contentViewMarksTop, 0.0);
            TranslateLevelMarks(contentViewMarks4, markTop4HeightRatio);
            TranslateLevelMarks(contentViewMarks3, markTop3HeightRatio);
            TranslateLevelMarks(contentViewMarks2, markTop2HeightRatio);
            TranslateLevelMarks(contentViewMarks1, markTop1HeightRatio);
            TranslateLevelMarks(contentViewMarksBottom, 1);
        }

        /// <summary>
        /// Labels end in "-" as a tick. The top label shows OpRange itself, and the bottom label is
        /// not set here. marksToUse counts visible middle marks, hiding from mark 4 down.
        /// </summary>
        private void SetLevelMarksLabels(int marksDifference, int marksToUse)
        {
            labelMarksTop.Text = OpRangeValue.ToString() + "-";
            labelMarks4.Text = (marksDifference * 4).ToString() + "-";
            labelMarks3.Text = (marksDifference * 3).ToString() + "-";
            labelMarks2.Text = (marksDifference * 2).ToString() + "-";
            labelMarks1.Text = (marksDifference).ToString() + "-";

            if (marksToUse == 4)
            {
                contentViewMarks4.IsVisible = true;
                contentViewMarks3.IsVisible = true;
                contentViewMarks2.IsVisible = true;
                contentViewMarks1.IsVisible = true;
            }
            else if (marksToUse == 3)
            {
                contentViewMarks4.IsVisible = false;
                contentViewMarks3.IsVisible = true;
                contentViewMarks2.IsVisible = true;
                contentViewMarks1.IsVisible = true;
            }
            else if (marksToUse == 2)
            {
                contentViewMarks4.IsVisible = false;
                contentViewMarks3.IsVisible = false;
                contentViewMarks2.IsVisible = true;
                contentViewMarks1.IsVisible = true;
            }
            else if (marksToUse == 1)
            {
                contentViewMarks4.IsVisible = false;
                contentViewMarks3.IsVisible = false;
                contentViewMarks2.IsVisible = false;
                contentViewMarks1.IsVisible = true;
            }
            else
            {
                contentViewMarks4.IsVisible = false;
                contentViewMarks3.IsVisible = false;
                contentViewMarks2.IsVisible = false;
                contentViewMarks1.IsVisible = false;
            }
        }

        /// <summary>
        /// Every mark gets the same top-right bounds, and only its translations place it. X moves
        /// left by the fill width plus half the border's extra width. Y goes to the ratio's depth
        /// in the fill, minus half of 10% of the fill height. Example: fill height 400 at ratio
        /// 0.25 gives 100 − 20 = 80.
        /// </summary>
        private void TranslateLevelMarks(ContentView marks, double heightRatio)
        {
            double markWidthRatio = .7;
            double markHeightRatio = .1;

            double translateMarksX = -(absLayoutGuageFill.Width + ((absLayoutGuageBoarder.Width - absLayoutGuageFill.Width) / 2));
            double translateMarksY = -(absLayoutGuageFill.Height * markHeightRatio / 2);
            double levelGuageHeight = absLayoutGuageFill.Height;

            AbsoluteLayout.SetLayoutBounds(marks, new Rectangle(1, 0, markWidthRatio, markHeightRatio));
            marks.TranslationX = translateMarksX;
            marks.TranslationY = heightRatio * levelGuageHeight + translateMarksY;
        }

        /// <summary>
        /// The disconnected look, used at construction and for unlisted connection states; log
        /// download is turned off along with the clock button.
        /// </summary>
        private void InitButtonsAndLabels()
        {
            buttonSyncClock.IsEnabled = false;
            _app._logDownloadable = false;
            labelControlBoardID.Text = "-";
            labelPanelRelease.Text = "-";
            labelPanelTime.Text = "-";
            EnableButtons(false);
            ResetButtonsAndLabels();
            StatusPopup.IsVisible = false;
        }

        /// <summary>
        /// Shows pump 2 again after a simplex hide; the next data packet hides it once more if the
        /// panel is still simplex.
        /// </summary>
        private void ResetButtonsAndLabels()
        {
            labelPump1Status.Text = "-";
            buttonPump1HOA.Text = "-";
            buttonPump1RunMinutes.Text = "-";
            buttonPump1CycleCount.Text = "-";
            buttonPump1HOA.BackgroundColor = Color.Red;

            stackPump2.IsVisible = true;
            labelPump2Status.Text = "-";
            buttonPump2HOA.Text = "-";
            buttonPump2RunMinutes.Text = "-";
            buttonPump2CycleCount.Text = "-";
            buttonPump2HOA.BackgroundColor = Color.Red;
        }

        /// <summary>
        /// Covers only the six pump buttons; callers enable or disable the clock sync button
        /// themselves.
        /// </summary>
        private void EnableButtons(bool Enabled)
        {
            buttonPump1HOA.IsEnabled = Enabled;
            buttonPump1RunMinutes.IsEnabled = Enabled;
            buttonPump1CycleCount.IsEnabled = Enabled;
            buttonPump2HOA.IsEnabled = Enabled;
            buttonPump2RunMinutes.IsEnabled = Enabled;
            buttonPump2CycleCount.IsEnabled = Enabled;
        }
    }
}
