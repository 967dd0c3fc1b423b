/*
 * Builds a modal order dialog: a two-column table of captioned inputs, an optional colored header
 * and a right-aligned button bar. Callers add rows with Section, Field and WideField, then set
 * Submit to an async callback. Clicking submit awaits that callback with both buttons disabled and
 * closing blocked. Only a true result closes the dialog with OK, and a thrown exception is shown
 * as a message instead. The window height tracks the table's preferred height, clamped to the
 * screen.
 */
namespace IntegratedManagement.Client;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed class OrderActionDialog :Form
{
    /// <summary>
    /// Returning false keeps the dialog open, so the callback can explain why through ReportStatus.
    /// </summary>
    public Func<Task<bool>>? Submit { get; set; }
    private readonly TableLayoutPanel _fields;
    private readonly Panel _body;
    private readonly Button _submit;
    private readonly Button _cancel;
    /// <summary>
    /// True only while Submit is being awaited; it blocks repeat clicks and makes FormClosing
    /// cancel.
    /// </summary>
    private bool _submitting;
    private readonly Label _statusText=new(){AutoSize=true,ForeColor=Color.Firebrick,Margin=new Padding(0,8,10,0)};
    /// <summary>Shows a short status line beside the buttons; an empty text clears it.</summary>
    public void ReportStatus(string text)=>_statusText.Text=text;
    public OrderActionDialog(string title, string action, int width = 600, string? subtitle = null)
    {
        // RowCount starts at zero and every add method increments it, so rows appear in call
        // order.
        _fields = new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=2,RowCount=0,GrowStyle=TableLayoutPanelGrowStyle.AddRows,Padding=new Padding(18,10,18,8)};
        _body =new Panel{Dock=DockStyle.Fill,AutoScroll=true};
        Tag=ReferenceUi.ActionDialog;
        Text =title;StartPosition=FormStartPosition.CenterParent;FormBorderStyle=FormBorderStyle.FixedDialog;MinimizeBox=MaximizeBox=ShowInTaskbar=false;AutoScaleMode=AutoScaleMode.Dpi;BackColor=Color.White;Font=ReferenceUi.Font();ClientSize=new Size(width,185);
        _fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,99));
        _fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
        // Any growth or shrink of the table, such as from hidden rows, re-runs the height
        // calculation.
        _fields.SizeChanged +=(_,_)=>SizeToContent();_body.Controls.Add(_fields);
        if(subtitle!=null){
            // Only these two titles switch the header to the warm danger colors and icon.
            var risk=title==ReferenceUi.OrderProcessing||title==ReferenceUi.OrderRejection;
            var header=new ReferenceGradientPanel{Dock=DockStyle.Top,Height=86,CornerRadius=12,StartColor=risk?Color.FromArgb(255,122,89):Color.FromArgb(65,126,247),EndColor=risk?Color.FromArgb(255,154,122):Color.FromArgb(98,157,252)};
            var icon=ReferenceUi.Icon(risk?ReferenceUi.IconDanger:ReferenceUi.IconCart,risk?Color.FromArgb(255,160,135):Color.CornflowerBlue,43);icon.Location=new Point(20,20);
            var heading=ReferenceUi.Text(title,15f,true,Color.White);heading.Location=new Point(78,16);
            var description=ReferenceUi.Text(subtitle,9f,false,Color.White);description.Location=new Point(80,50);
            header.Controls.AddRange(new Control[]{icon,heading,description});
            // Sending it to the back makes it dock first, so it sits above the field table.
            _body.Controls.Add(header);header.SendToBack();
        }
        // Right-to-left flow puts submit at the right edge, then cancel, then the status text.
        var actions=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=56,Padding=new Padding(10,12,7,0),FlowDirection=FlowDirection.RightToLeft,WrapContents=false};
        _submit=ReferenceUi.Button(action,true,102);_cancel=ReferenceUi.Button(ReferenceUi.Cancel,false,66);_cancel.DialogResult=DialogResult.Cancel;
        _submit.Click+=async(_,_)=>
        {
            if(_submitting||Submit==null)return;
            var succeeded=false;
            _submitting=true;_submit.Enabled=_cancel.Enabled=false;
            // The exception message is shown under the dialog's title, and the dialog stays open.
            try{succeeded=await Submit();}
            catch(Exception exception){MainForm.Message(Text,exception.Message);}
            finally{_submitting=false;_submit.Enabled=_cancel.Enabled=true;}
            // This runs after finally clears _submitting; otherwise FormClosing would cancel the
            // close.
            if(succeeded)DialogResult=DialogResult.OK;
        };
        actions.Controls.AddRange(new Control[]{_submit,_cancel,_statusText});Controls.AddRange(new Control[]{_body,actions});CancelButton=_cancel;
        Shown+=(_,_)=>SizeToContent();FormClosing+=(_,e)=>{if(_submitting)e.Cancel=true;};
    }
    public void Section(string text)
    {
        var label=ReferenceUi.Text(text,10f,true);label.Margin=new Padding(0,9,0,9);
        _fields.Controls.Add(label,0,_fields.RowCount++);_fields.SetColumnSpan(label,2);
    }
    public Control Field(string caption,Control input,bool required=false,bool visible=true)
    {
        // The caption gets a required or optional marker prefix and is shown in muted text.
        var label=ReferenceUi.Text((required?ReferenceUi.Required:ReferenceUi.Optional)+caption,10f,false,ReferenceUi.Muted);
        label.Margin=new Padding(0,7,5,6);input.AccessibleName=caption;input.Dock=DockStyle.Top;input.Margin=new Padding(0,0,0,11);
        // A TextBox is wrapped in a padded panel that paints its own border, and that panel is
        // returned. FieldVisible must therefore be given the returned control, not the original
        // TextBox.
        if(input is TextBox textBox)
        {
            var host=new Panel{Dock=DockStyle.Top,Height=input.Height+12,Padding=new Padding(8,5,8,5),BackColor=Color.White,Margin=input.Margin};
            textBox.BorderStyle=BorderStyle.None;input.Dock=DockStyle.Fill;
            host.Paint+=(_,e)=>{using var pen=new Pen(Color.FromArgb(215,222,232));e.Graphics.DrawRectangle(pen,0,0,host.Width-1,host.Height-1);};
            host.Controls.Add(input);input=host;
        }
        // Tag holds the caption label so that FieldVisible can show or hide both together.
        var row=_fields.RowCount++;_fields.Controls.Add(label,0,row);_fields.Controls.Add(input,1,row);input.Tag=label;
        if(!visible)FieldVisible(input,false);return input;
    }
    public void WideField(Control input){_fields.Controls.Add(input,0,_fields.RowCount++);_fields.SetColumnSpan(input,2);}
    public void FieldVisible(Control input,bool visible){input.Visible=visible;if(input.Tag is Control label)label.Visible=visible;SizeToContent();}
    private void SizeToContent()
    {
        // 60 covers the button bar, and 86 covers the header when one was added. A 300-pixel table
        // gives 360, or 446 with a header.
        var height=_fields.PreferredSize.Height+60+(_body.Controls.Count>1?86:0);
        // The upper limit is the screen's working height minus 100, but never below 250. The lower
        // clamp is 155.
        var maximum=Math.Max(250,Screen.FromControl(this).WorkingArea.Height-100);
        var next=new Size(ClientSize.Width,Math.Clamp(height,155,maximum));
        if(ClientSize!=next)ClientSize=next;
    }
}
